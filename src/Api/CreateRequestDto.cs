/*
 * Body of a request-creation call: a TMDB id and media type, custom-entry fields, notes and a
 * season list, with all seasons as the default.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.Request.Api;

public sealed class CreateRequestDto
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public bool IsCustom { get; set; }
    public string? Title { get; set; }
    public int? Year { get; set; }
    public bool AllSeasons { get; set; } = true;
    public string? Notes { get; set; }
    public List<int>? Seasons { get; set; }
}
