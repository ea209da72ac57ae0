/*
 * Plugin entry point: the constructor stores the instance in the static Instance property so other
 * classes can read the configuration through it, and GetPages points the server at a configuration
 * page embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using Jellyfin.Plugin.Request.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.Request;

/// <summary>
/// The Request plugin: holds the configuration and names the configuration page.
/// </summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
{
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        // TmdbClient reads the API key through Instance, which stays null until the server has
        // built the plugin.
        Instance = this;
    }

    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "Request";

    /// <inheritdoc />
    public override Guid Id => Guid.Parse("5f3e1f0a-7c4b-4d2e-9a61-3b8d2c7e4a90");

    /// <inheritdoc />
    public IEnumerable<PluginPageInfo> GetPages()
    {
        // The resource name follows the class's namespace, so moving the class to another
        // namespace changes the path it looks for.
        return [new PluginPageInfo { Name = Name, EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html" }];
    }
}
