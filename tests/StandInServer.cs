using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Jellyfin.Plugin.Request.Tests;

/// <summary>
/// The stand-in Jellyfin host as the README starts it, on a free port of 127.0.0.1, with its own data
/// folder and the TMDB replacement that it serves.
/// </summary>
public sealed class StandInServer : WebApplicationFactory<Program>
{
    public const string PluginId = "5f3e1f0a-7c4b-4d2e-9a61-3b8d2c7e4a90";
    private readonly bool _fileTransformation;

    public StandInServer(string? dataDir = null, bool fileTransformation = false)
    {
        DataDir = dataDir ?? Path.Combine(AppContext.BaseDirectory, "data", Guid.NewGuid().ToString());
        _fileTransformation = fileTransformation;
        UseKestrel(0);
        // StartServer must run first, because it fills ClientOptions.BaseAddress with the free
        // port that UseKestrel(0) picked.
        StartServer();
        Environment.SetEnvironmentVariable("TMDB_API_URL", ClientOptions.BaseAddress + "tmdb/3/");
    }

    public string DataDir { get; }

    /// <summary>
    /// A client signed in as admin, alice or bob, or anonymous for null.
    /// </summary>
    public HttpClient As(string? user)
    {
        var client = CreateClient();
        if (user != null)
        {
            // For example, "alice" sends alice-token, which TokenHandler compares with the
            // configured users' tokens.
            client.DefaultRequestHeaders.Add("Authorization", $"MediaBrowser Token=\"{user}-token\"");
        }

        return client;
    }

    public async Task Configure(string tmdbApiKey = "stand-in-tmdb-key", bool submission = true, bool seasons = true)
    {
        // Sent as admin because the host's configuration endpoints require the Administrator role.
        var response = await As("admin").PostAsJsonAsync(
            $"/Plugins/{PluginId}/Configuration",
            new { TmdbApiKey = tmdbApiKey, EnableRequestSubmission = submission, AllowSeasonSelection = seasons });
        response.EnsureSuccessStatusCode();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        // ToString gives "True" or "False", which the host's GetValue<bool> parses.
        builder.UseSetting("FileTransformation", _fileTransformation.ToString());
    }
}

public static class ResponseExtensions
{
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> response, int status = 200)
    {
        var message = await response;
        var text = await message.Content.ReadAsStringAsync();
        Assert.True((int)message.StatusCode == status, $"{(int)message.StatusCode}: {text}");
        // An empty body, as from a 204, yields a default JsonElement of kind Undefined.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }
}
