namespace Jellyfin.Plugin.Request.Tmdb;

/// <summary>
/// A movie or TV show found on TMDB.
/// </summary>
public class TmdbSearchItem
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
    public string? Overview { get; set; }
}
