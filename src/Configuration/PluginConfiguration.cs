/*
 * Plugin settings stored by Jellyfin: the TMDB API key and two switches, with season selection on
 * and request submission off by default.
 */
using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.Request.Configuration;

public sealed class PluginConfiguration : BasePluginConfiguration
{
    public string TmdbApiKey { get; set; } = string.Empty;

    public bool AllowSeasonSelection { get; set; } = true;
    public bool EnableRequestSubmission { get; set; }
}
