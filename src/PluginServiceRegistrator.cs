/*
 * Registers one shared RequestStore and one TmdbClient, and starts WebNavInjector as a hosted
 * service when the server starts.
 */
using Jellyfin.Plugin.Request.Hosting;
using Jellyfin.Plugin.Request.Storage;
using Jellyfin.Plugin.Request.Tmdb;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.Request;

/// <summary>
/// Registers the plugin's services with the server.
/// </summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        // A single instance matters here, because the store's semaphore can only serialise file
        // access among callers that share that one object.
        serviceCollection.AddSingleton<RequestStore>();
        serviceCollection.AddSingleton<TmdbClient>();
        serviceCollection.AddHostedService<WebNavInjector>();
    }
}
