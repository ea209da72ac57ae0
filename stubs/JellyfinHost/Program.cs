// Stand-in for the Jellyfin server, which can't be had here: it does Jellyfin's part for the Request
// plugin and no more. It creates the plugin, runs its service registrator, authenticates the users of
// appsettings.json by token, answers IUserManager.GetUserById, serves Jellyfin's two plugin
// configuration endpoints and a stand-in jellyfin-web index.html, and hosts the TMDB replacement.
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Plugin.Request;
using Jellyfin.Plugin.Request.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Settings are read when a service is first made, so that a test host's settings count too.
services.AddSingleton(provider => provider.GetRequiredService<IConfiguration>().GetSection("Users").Get<StandInUser[]>()!);

// Every path property (DataPath, WebPath, PluginConfigurationsPath, ...) is a folder of that name
// under the setting DataDir.
services.AddSingleton(provider => StandIn.Make<IServerApplicationPaths>((method, _) => Path.Combine(
    provider.GetRequiredService<IHostEnvironment>().ContentRootPath,
    provider.GetRequiredService<IConfiguration>()["DataDir"]!,
    method.Name.Replace("get_", string.Empty, StringComparison.Ordinal))));
services.AddSingleton<IApplicationPaths>(provider => provider.GetRequiredService<IServerApplicationPaths>());
services.AddSingleton(provider => StandIn.Make<IUserManager>((method, args) => method.Name == "GetUserById"
    ? ToUser(provider.GetRequiredService<StandInUser[]>().FirstOrDefault(user => user.Id == (Guid)args[0]!))
    : throw new NotSupportedException(method.Name)));
new PluginServiceRegistrator().RegisterServices(services, null!);
services.AddHttpClient();
services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(options => AsJellyfin(options.JsonSerializerOptions));
services.ConfigureHttpJsonOptions(options => AsJellyfin(options.SerializerOptions));
services.AddAuthentication("Token").AddScheme<AuthenticationSchemeOptions, TokenHandler>("Token", null);
services.AddAuthorization();

var app = builder.Build();
var paths = app.Services.GetRequiredService<IServerApplicationPaths>();
var xmlSerializer = StandIn.Make<IXmlSerializer>((method, args) =>
{
    using var file = method.Name switch
    {
        "SerializeToFile" => File.Create((string)args[1]!),
        "DeserializeFromFile" => File.OpenRead((string)args[1]!),
        _ => throw new NotSupportedException(method.Name)
    };
    if (args[0] is Type type)
    {
        return new XmlSerializer(type).Deserialize(file);
    }

    new XmlSerializer(args[0]!.GetType()).Serialize(file, args[0]);
    return null;
});
var plugin = new Plugin(paths, xmlSerializer);

// The stand-in jellyfin-web page is copied into the web path when that has none, so the copy in the
// repo is never patched.
var indexHtml = Path.Combine(paths.WebPath, "index.html");
if (!File.Exists(indexHtml))
{
    Directory.CreateDirectory(paths.WebPath);
    File.Copy(Path.Combine(app.Environment.ContentRootPath, "web", "index.html"), indexHtml);
}

var transform = app.Configuration.GetValue<bool>("FileTransformation")
    ? Assembly.Load("Jellyfin.Plugin.FileTransformation").GetType("Jellyfin.Plugin.FileTransformation.PluginInterface")!.GetMethod("Transform")
    : null;

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapTmdbReplacement();
app.MapGet("/", () => Results.Redirect("/web/index.html"));
app.MapGet("/web/{name}", (string name) =>
{
    var path = Path.Combine(paths.WebPath, Path.GetFileName(name));
    if (!File.Exists(path))
    {
        return Results.NotFound();
    }

    var contents = File.ReadAllText(path);
    return Results.Content(transform == null ? contents : (string)transform.Invoke(null, [name, contents])!, "text/html; charset=utf-8");
});

// Jellyfin's plugin configuration endpoints, for administrators.
var configuration = app.MapGroup("/Plugins/{id:guid}/Configuration").RequireAuthorization(policy => policy.RequireRole("Administrator"));
configuration.MapGet(string.Empty, (Guid id) => id == plugin.Id ? Results.Ok(plugin.Configuration) : Results.NotFound());
configuration.MapPost(string.Empty, (Guid id, PluginConfiguration body) =>
{
    if (id != plugin.Id)
    {
        return Results.NotFound();
    }

    plugin.UpdateConfiguration(body);
    return Results.NoContent();
});

app.Run();

// JSON as Jellyfin sends it: names as declared, enums as names.
static void AsJellyfin(JsonSerializerOptions options)
{
    options.PropertyNamingPolicy = null;
    options.Converters.Add(new JsonStringEnumConverter());
}

static User? ToUser(StandInUser? standIn)
{
    if (standIn == null)
    {
        return null;
    }

    var user = new User(standIn.Name, "Default", "Default") { Id = standIn.Id };
    user.AddDefaultPermissions();
    user.SetPermission(PermissionKind.IsAdministrator, standIn.IsAdmin);
    return user;
}

/// <summary>
/// A user of the settings, with the token that signs them in.
/// </summary>
public sealed record StandInUser(Guid Id, string Name, string Token, bool IsAdmin);

/// <summary>
/// Answers every call of an interface with one function: the host's stand-ins for Jellyfin's services.
/// </summary>
public class StandIn : DispatchProxy
{
    private Func<MethodInfo, object?[], object?> _answer = null!;

    public static T Make<T>(Func<MethodInfo, object?[], object?> answer)
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy!)._answer = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _answer(targetMethod!, args ?? []);
}

/// <summary>
/// Jellyfin's token authentication: `Authorization: MediaBrowser Token="..."` puts the user's id in
/// the claim Jellyfin-UserId.
/// </summary>
public sealed class TokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, StandInUser[] users)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = Regex.Match(Request.Headers.Authorization.ToString(), "Token=\"([^\"]+)\"").Groups[1].Value;
        var user = users.FirstOrDefault(item => item.Token == token);
        if (user == null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var identity = new ClaimsIdentity(
            [new Claim("Jellyfin-UserId", user.Id.ToString()), new Claim(ClaimTypes.Role, user.IsAdmin ? "Administrator" : "User")],
            Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
