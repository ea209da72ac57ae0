/*
 * Holds one request as RequestStore reads it from and writes it to JSON; every property has a
 * public setter, so JsonSerializer can round-trip it.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.Request.Storage;

/// <summary>
/// A stored media request.
/// </summary>
public sealed class MediaRequest
{
    /// <summary>
    /// RequestStore finds, replaces and deletes entries by this key.
    /// </summary>
    public Guid Id { get; set; }
    public Guid RequestedByUserId { get; set; }
    public string RequestedByUserName { get; set; } = string.Empty;
    public bool IsCustom { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public int TmdbId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
    /// <summary>
    /// Defaults to true, so a stored entry without the field reads back as covering all seasons.
    /// </summary>
    public bool AllSeasons { get; set; } = true;
    /// <summary>
    /// Null when the request is for all seasons.
    /// </summary>
    public List<int>? Seasons { get; set; }
    public string? Notes { get; set; }
    public RequestStatus Status { get; set; }
    public string? AdminNote { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
