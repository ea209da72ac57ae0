/*
 * Wraps TMDB's v3 search and details endpoints. SearchAsync and GetDetailsAsync build a relative
 * path ending in ? or &, and GetAsync appends the API key from the plugin configuration, resolves
 * the path against the base URL and returns the parsed JSON. Map turns each JSON object into a
 * TmdbSearchItem or TmdbMediaDetail, and Text reads optional string fields, treating missing or
 * non-string values as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.Request.Tmdb;

/// <summary>
/// Calls TMDB's v3 API with the configured API key.
/// </summary>
public sealed class TmdbClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public TmdbClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Searches movies, TV shows, or both ("multi", which also leaves out people).
    /// </summary>
    public async Task<IReadOnlyList<TmdbSearchItem>> SearchAsync(string query, string type, CancellationToken cancellationToken)
    {
        // The trailing & lets GetAsync append api_key as the next parameter; the query "the
        // matrix" gives search/multi?query=the%20matrix&api_key=...
        using var json = await GetAsync($"search/{type}?query={Uri.EscapeDataString(query)}&", cancellationToken).ConfigureAwait(false);
        // With multi, each result's own media_type decides its type, so person results fail the
        // filter; with movie or tv, every item takes the requested type.
        return json!.RootElement.GetProperty("results").EnumerateArray()
            .Select(result => Map<TmdbSearchItem>(result, type == "multi" ? Text(result, "media_type") : type))
            .Where(item => item.MediaType is "movie" or "tv")
            .ToList();
    }

    /// <summary>
    /// Gets a movie or TV show, or null when TMDB does not know the id.
    /// </summary>
    public async Task<TmdbMediaDetail?> GetDetailsAsync(string type, int tmdbId, CancellationToken cancellationToken)
    {
        // The ? opens the query string that GetAsync appends the key to, as in tv/1396?api_key=...
        using var json = await GetAsync($"{type}/{tmdbId}?", cancellationToken).ConfigureAwait(false);
        if (json == null)
        {
            return null;
        }

        var detail = Map<TmdbMediaDetail>(json.RootElement, type);
        // Only TV details carry a seasons array; for a movie, Seasons is left as the detail object
        // was created.
        if (json.RootElement.TryGetProperty("seasons", out var seasons))
        {
            // Keeps only the season numbers, in the order TMDB lists them.
            detail.Seasons = seasons.EnumerateArray().Select(season => season.GetProperty("season_number").GetInt32()).ToList();
        }

        return detail;
    }

    private static T Map<T>(JsonElement result, string? mediaType)
        where T : TmdbSearchItem, new()
    {
        // Movies carry release_date and TV shows carry first_air_date; the year is the first four
        // characters, so "1999-03-31" gives 1999, while a shorter or non-numeric date gives null.
        var date = Text(result, "release_date") ?? Text(result, "first_air_date");
        // The title falls back from title (movies) to name (TV), then to an empty string.
        return new T
        {
            TmdbId = result.GetProperty("id").GetInt32(),
            MediaType = mediaType ?? string.Empty,
            Title = Text(result, "title") ?? Text(result, "name") ?? string.Empty,
            Year = date?.Length >= 4 && int.TryParse(date[..4], out var year) ? year : null,
            Overview = Text(result, "overview")
        };
    }

    private static string? Text(JsonElement element, string name)
    {
        // Returns null for a missing property, a JSON null or a non-string value, so callers can
        // chain ?? fallbacks.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// GETs a path (ending in ? or &amp;) with the API key added; null on TMDB's 404.
    /// </summary>
    private async Task<JsonDocument?> GetAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        // The key is read on every call, so a configuration change applies to the next request
        // without a restart.
        var apiKey = Plugin.Instance?.Configuration.TmdbApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("The TMDB API key is not configured.");
        }

        var baseUrl = Environment.GetEnvironmentVariable("TMDB_API_URL") ?? "https://api.themoviedb.org/3/";
        using var response = await _httpClientFactory.CreateClient()
            .GetAsync(new Uri(new Uri(baseUrl), pathAndQuery + "api_key=" + Uri.EscapeDataString(apiKey.Trim())), cancellationToken)
            .ConfigureAwait(false);
        // A 404 becomes null, which GetDetailsAsync passes on as "unknown id"; any other failing
        // status throws HttpRequestException at EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // The caller owns the returned document and disposes of it through using.
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
