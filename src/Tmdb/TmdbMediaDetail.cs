using System.Collections.Generic;

namespace Jellyfin.Plugin.Request.Tmdb;

/// <summary>
/// TMDB details of a movie or TV show; for TV, its season numbers.
/// </summary>
public sealed class TmdbMediaDetail : TmdbSearchItem
{
    public List<int> Seasons { get; set; } = [];
}
