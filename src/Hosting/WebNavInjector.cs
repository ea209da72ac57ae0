/*
 * Adds the Request nav loader script to jellyfin-web's index.html when the host starts. StartAsync
 * first uses reflection to register a callback with a loaded file-transformation assembly, so the
 * page is rewritten as it is served through InjectNavLoader and InjectHtml. If that fails, it
 * patches index.html on disk once and starts a background loop that retries registration for about
 * three minutes. StopAsync cancels that loop through the shared _retryCts. InjectHtml leaves a
 * page alone once the loader is present, so a disk-patched page that later passes through the
 * callback does not get a second script.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Jellyfin.Plugin.Request.Hosting;

/// <summary>
/// Registers a File Transformation callback so index.html receives the Request loader script.
/// Falls back to patching index.html on disk when File Transformation is unavailable.
/// </summary>
public sealed class WebNavInjector : IHostedService
{
    /// <summary>
    /// The duplicate checks ignore the query string and search only for the part before '?'.
    /// </summary>
    public const string LoaderSrc = "/Requests/Assets/nav-loader.js?v=1.0.1.1";
    /// <summary>
    /// These markers wrap the injected block, and finding MarkerStart alone counts as already
    /// injected.
    /// </summary>
    private const string MarkerStart = "<!-- jellyfin-plugin-request-nav-start -->";
    private const string MarkerEnd = "<!-- jellyfin-plugin-request-nav-end -->";
    private const string TransformationEndpoint = "/Requests/TransformIndexHtml";

    private static readonly Guid TransformationId = Guid.Parse("11c08950-c4bb-484d-89ff-205b3724416b");

    private readonly IServerApplicationPaths _applicationPaths;
    private readonly ILogger<WebNavInjector> _logger;
    /// <summary>
    /// Set only when registration fails at startup; it is linked to the startup token and stops the
    /// retry loop.
    /// </summary>
    private CancellationTokenSource? _retryCts;

    public WebNavInjector(
        IServerApplicationPaths applicationPaths,
        ILogger<WebNavInjector> logger)
    {
        _applicationPaths = applicationPaths;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (TryRegisterFileTransformation())
        {
            _logger.LogInformation(
                "Request nav loader registered with File Transformation (callback + {Endpoint}).",
                TransformationEndpoint);
            // Registration succeeded, so the disk patch and retry loop are skipped and _retryCts
            // stays null.
            return Task.CompletedTask;
        }

        _logger.LogWarning(
            "File Transformation plugin was not found yet. Install/enable it from https://plugins.example/jellyfin/plugins/manifest.json. Falling back to disk patch and retrying registration.");

        // A disk-patch failure is only logged and does not stop startup or the retry loop.
        try
        {
            TryPatchIndexHtml();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not patch jellyfin-web index.html on disk.");
        }

        _retryCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // StartAsync returns at once while the loop runs in the background and handles its own
        // cancellation.
        _ = RetryRegisterAsync(_retryCts.Token);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The token source is null when registration succeeded at startup, or after a first stop:
        // a host may stop its services twice at once (ASP.NET Core's test host does).
        var retryCts = Interlocked.Exchange(ref _retryCts, null);
        retryCts?.Cancel();
        retryCts?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// File Transformation callback. Reads the page from "contents".
    /// </summary>
    public static string InjectNavLoader(JObject payload)
    {
        // A null payload or a missing "contents" key yields an empty page, which InjectHtml turns
        // into a newline followed by the loader block.
        return InjectHtml(payload?["contents"]?.ToString() ?? string.Empty);
    }

    public static string InjectHtml(string html)
    {
        html ??= string.Empty;
        // Skips pages that already reference nav-loader.js with any query string or that carry the
        // start marker, so repeated calls never add a second tag.
        if (html.Contains(LoaderSrc.Split('?')[0], StringComparison.Ordinal)
            || html.Contains(MarkerStart, StringComparison.Ordinal))
        {
            return html;
        }

        const string loaderTag = $"{MarkerStart}\n<script src=\"{LoaderSrc}\" defer></script>\n{MarkerEnd}\n";
        // Uses the last match, ignoring case, so the block goes just before the final closing body
        // tag even if earlier text contains "</body>".
        var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (bodyEnd < 0)
        {
            // A page with no closing body tag gets the block appended after a newline.
            return html + "\n" + loaderTag;
        }

        return html.Insert(bodyEnd, loaderTag);
    }

    private async Task RetryRegisterAsync(CancellationToken cancellationToken)
    {
        // Each delay grows by 3 s and is capped at 20 s: 3, 6, 9, 12, 15 and 18, then 20 six
        // times, about 183 s over 12 attempts.
        for (var attempt = 1; attempt <= 12; attempt++)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(3 * attempt, 20)), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopAsync or the host token ends the loop without logging.
                return;
            }

            if (TryRegisterFileTransformation())
            {
                _logger.LogInformation(
                    "Request nav loader registered with File Transformation on retry {Attempt}.",
                    attempt);
                return;
            }
        }

        _logger.LogWarning(
            "File Transformation still unavailable after retries. Request tab will not appear until File Transformation is installed and Jellyfin is restarted.");
    }

    private bool TryRegisterFileTransformation()
    {
        try
        {
            // Searches the assemblies of every load context, not only the default one, and uses
            // the first whose full name contains ".FileTransformation", ignoring case.
            var plugin = AssemblyLoadContext.All
                .SelectMany(context => context.Assemblies)
                .FirstOrDefault(assembly => assembly.FullName?.Contains(".FileTransformation", StringComparison.OrdinalIgnoreCase) == true);

            if (plugin == null)
            {
                return false;
            }

            var pluginInterface = plugin.GetType("Jellyfin.Plugin.FileTransformation.PluginInterface");
            var register = pluginInterface?.GetMethod(
                "RegisterTransformation",
                BindingFlags.Public | BindingFlags.Static);

            if (register == null)
            {
                _logger.LogWarning("File Transformation PluginInterface.RegisterTransformation was not found.");
                return false;
            }

            // The callback is passed by assembly, class and method name strings, so renaming or
            // moving InjectNavLoader would leave them pointing at nothing; the C# literal gives
            // the regex index\.html, with the dot escaped.
            var payload = new JObject
            {
                ["id"] = TransformationId,
                ["fileNamePattern"] = "index\\.html",
                ["transformationEndpoint"] = TransformationEndpoint,
                ["callbackAssembly"] = typeof(WebNavInjector).Assembly.FullName,
                ["callbackClass"] = typeof(WebNavInjector).FullName,
                ["callbackMethod"] = nameof(InjectNavLoader),
            };

            // The method is static, so no target is passed; any exception it throws is caught
            // below and reported as failure.
            register.Invoke(null, [payload]);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "File Transformation registration failed.");
            return false;
        }
    }

    private void TryPatchIndexHtml()
    {
        // Exceptions from reading or writing the file are not caught here and reach the catch in
        // StartAsync.
        var indexPath = ResolveIndexHtmlPath();
        if (indexPath == null)
        {
            _logger.LogWarning("Could not locate jellyfin-web index.html for Request nav injection.");
            return;
        }

        var html = File.ReadAllText(indexPath);
        // This checks only the loader path, but InjectHtml also checks the start marker before
        // changing anything.
        if (html.Contains(LoaderSrc.Split('?')[0], StringComparison.Ordinal))
        {
            _logger.LogInformation("Request nav loader already present in {Path}", indexPath);
            return;
        }

        File.WriteAllText(indexPath, InjectHtml(html));
        _logger.LogInformation("Injected Request nav loader into {Path}", indexPath);
    }

    private string? ResolveIndexHtmlPath()
    {
        // The server's configured web directory takes precedence over the fixed fallback paths.
        var configured = _applicationPaths.WebPath;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var path = Path.Combine(configured, "index.html");
            if (File.Exists(path))
            {
                return path;
            }
        }

        string[] candidates =
        [
            "/usr/share/jellyfin/web/index.html",
            "/usr/lib/jellyfin/bin/jellyfin-web/index.html",
            Path.Combine(AppContext.BaseDirectory, "jellyfin-web", "index.html"),
        ];

        // Returns the first candidate that exists, in the listed order, or null when none does.
        return candidates.FirstOrDefault(File.Exists);
    }
}
