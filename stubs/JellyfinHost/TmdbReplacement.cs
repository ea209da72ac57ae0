// TMDB replacement, as TMDB can't be reached here: under /tmdb/3/ it serves the v3 calls that the
// plugin's TmdbClient makes, in TMDB's JSON shape, from tmdb-catalogue.json. It accepts one API key,
// the setting TmdbApiKey.
using System.Text.Json.Nodes;

public static class TmdbReplacement
{
    public static void MapTmdbReplacement(this WebApplication app)
    {
        var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "tmdb-catalogue.json")))!;
        var tmdb = app.MapGroup("/tmdb/3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Query["api_key"] == app.Configuration["TmdbApiKey"]
                ? await next(context)
                : Error(401, 7, "Invalid API key: You must be granted a valid key."));

        tmdb.MapGet("/search/{type}", (string type, string? query) =>
        {
            var results = (type == "multi" ? ["movie", "tv", "person"] : new[] { type })
                .SelectMany(kind => Items(catalogue, kind)
                    .Where(item => query is { Length: > 0 } && ((string?)(item["title"] ?? item["name"]))!.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Select(item =>
                    {
                        var result = item.DeepClone();
                        if (type == "multi")
                        {
                            result["media_type"] = kind;
                        }

                        return result;
                    }))
                .ToList();
            // Always reports one page that holds every match, whereas TMDB splits results into
            // pages of 20.
            return Results.Json(new { page = 1, results, total_pages = 1, total_results = results.Count });
        });

        tmdb.MapGet("/{type}/{id:int}", (string type, int id) =>
            Items(catalogue, type).FirstOrDefault(item => (int)item["id"]! == id) is { } item
                ? Results.Json(item)
                : Error(404, 34, "The resource you requested could not be found."));
    }

    private static IEnumerable<JsonNode> Items(JsonNode catalogue, string kind) => catalogue[kind]?.AsArray().Select(item => item!) ?? [];

    private static IResult Error(int status, int code, string message)
        => Results.Json(new { status_code = code, status_message = message, success = false }, statusCode: status);
}
