using System.Net.Http.Json;
using System.Text.Json;

namespace Jellyfin.Plugin.Request.Tests;

public sealed class RequestTests
{
    [Fact]
    public async Task Status_TellsAnonymousFromAdministrator()
    {
        using var server = new StandInServer();
        var anonymous = await server.As(null).GetAsync("/Requests/Status").Json();
        Assert.False(anonymous.GetProperty("isAuthenticated").GetBoolean());
        // Status answers before configuration and reports it as not configured, instead of
        // failing.
        Assert.False(anonymous.GetProperty("isConfigured").GetBoolean());
        await server.Configure();
        var admin = await server.As("admin").GetAsync("/Requests/Status").Json();
        Assert.True(admin.GetProperty("isAdmin").GetBoolean());
        Assert.True(admin.GetProperty("isConfigured").GetBoolean());
        Assert.True(admin.GetProperty("requestSubmissionEnabled").GetBoolean());
    }

    [Fact]
    public async Task CustomRequest_IsListedForItsOwnerAndTheAdministratorOnly()
    {
        using var server = new StandInServer();
        // The spaces around Title are there to show, in the response below, that the stored title
        // is trimmed.
        var custom = new { IsCustom = true, MediaType = "Movie", Title = " Obscure Film ", Year = 1971 };
        // Before Configure, a submission is refused with 403.
        await server.As("alice").PostAsJsonAsync("/Requests", custom).Json(403);
        await server.Configure();
        var created = await server.As("alice").PostAsJsonAsync("/Requests", custom).Json();
        Assert.Equal("Obscure Film", created.GetProperty("Title").GetString());
        // A new request starts as Pending.
        Assert.Equal("Pending", created.GetProperty("Status").GetString());

        Assert.Single((await server.As("alice").GetAsync("/Requests").Json()).EnumerateArray());
        // Another ordinary user sees none of alice's requests, while the administrator sees every
        // request along with its owner's name.
        Assert.Empty((await server.As("bob").GetAsync("/Requests").Json()).EnumerateArray());
        var all = await server.As("admin").GetAsync("/Requests").Json();
        Assert.Equal("alice", all[0].GetProperty("RequestedByUserName").GetString());
        // Listing with no user gives 401, not an empty list.
        await server.As(null).GetAsync("/Requests").Json(401);
    }

    [Fact]
    public async Task CustomRequest_RejectsAnEmptyTitleAndARepeat()
    {
        using var server = new StandInServer();
        await server.Configure();
        var alice = server.As("alice");
        // A title made only of spaces counts as empty and gives 400.
        await alice.PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "tv", Title = "  " }).Json(400);
        await alice.PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "show", Title = "Old Show" }).Json();
        // The repeat differs in title case, in type name ("tv" against "show") and in having a
        // Year, and it is still caught as a duplicate with 409.
        var repeat = await alice.PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "tv", Title = "old show", Year = 1990 }).Json(409);
        Assert.Contains("already", repeat.GetProperty("message").GetString());
        // Duplicates are checked per user, so bob may request the same title.
        await server.As("bob").PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "tv", Title = "Old Show" }).Json();
    }

    [Fact]
    public async Task StatusChanges_AreForAdministratorsAndKeepTheLastNote()
    {
        using var server = new StandInServer();
        await server.Configure();
        var id = (await server.As("alice").PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "movie", Title = "A" }).Json()).GetProperty("Id");
        // The owner cannot approve her own request and gets 403.
        await server.As("alice").PostAsJsonAsync($"/Requests/{id}/approve", new { AdminNote = "mine" }).Json(403);
        // The administrator's note is trimmed, so " Soon " is stored as "Soon".
        var approved = await server.As("admin").PostAsJsonAsync($"/Requests/{id}/approve", new { AdminNote = " Soon " }).Json();
        Assert.Equal("Soon", approved.GetProperty("AdminNote").GetString());
        // A note of only spaces does not clear the earlier one, so the fulfilled request still
        // carries "Soon".
        var fulfilled = await server.As("admin").PostAsJsonAsync($"/Requests/{id}/fulfill", new { AdminNote = " " }).Json();
        Assert.Equal("Fulfilled", fulfilled.GetProperty("Status").GetString());
        Assert.Equal("Soon", fulfilled.GetProperty("AdminNote").GetString());
        var mine = await server.As("alice").GetAsync("/Requests").Json();
        // The owner's own listing shows the administrator's note.
        Assert.Equal("Soon", mine[0].GetProperty("AdminNote").GetString());
    }

    [Fact]
    public async Task Delete_LetsTheOwnerCancelOnlyAPendingRequest()
    {
        using var server = new StandInServer();
        await server.Configure();
        var alice = server.As("alice");
        var first = (await alice.PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "movie", Title = "A" }).Json()).GetProperty("Id");
        var second = (await alice.PostAsJsonAsync("/Requests", new { IsCustom = true, MediaType = "movie", Title = "B" }).Json()).GetProperty("Id");
        // A user who does not own the request cannot delete it.
        await server.As("bob").DeleteAsync($"/Requests/{first}").Json(403);
        await alice.DeleteAsync($"/Requests/{first}").Json(204);
        await server.As("admin").PostAsJsonAsync($"/Requests/{second}/approve", new { }).Json();
        // Once the request is approved, its owner can no longer cancel it, but the administrator
        // still can.
        await alice.DeleteAsync($"/Requests/{second}").Json(403);
        await server.As("admin").DeleteAsync($"/Requests/{second}").Json(204);
        // Both deletions really removed the requests, so alice's list ends empty.
        Assert.Empty((await alice.GetAsync("/Requests").Json()).EnumerateArray());
    }

    [Fact]
    public async Task TransformIndexHtml_InjectsTheLoaderOnce()
    {
        using var server = new StandInServer();
        var page = "<html><body><p>x</p></body></html>";
        // Running the transform a second time on its own output checks that the loader is not
        // added twice.
        for (var i = 0; i < 2; i++)
        {
            var response = await server.As(null).PostAsJsonAsync("/Requests/TransformIndexHtml", new { Contents = page });
            page = await response.Content.ReadAsStringAsync();
        }

        // Splitting on the script name gives one piece per occurrence after the first element, so
        // Single asserts exactly one occurrence.
        Assert.Single(page.Split("nav-loader.js")[1..]);
        // The page still ends with the closing tags, so the loader is not appended after them.
        Assert.EndsWith("</body></html>", page);
    }

    [Fact]
    public async Task Search_MapsTmdbResultsAndLeavesOutPeople()
    {
        using var server = new StandInServer();
        await server.Configure();
        var alice = server.As("alice");
        // Upper-case MATRIX still matches, and the multi search returns movies and shows with
        // their years but no people.
        var multi = await alice.GetAsync("/Requests/Search?query=MATRIX").Json();
        Assert.Equal(
            ["movie 603 1999 The Matrix", "movie 604 2003 The Matrix Reloaded", "tv 1399 2020 The Matrix Chronicles"],
            multi.EnumerateArray().Select(item => $"{item.GetProperty("MediaType")} {item.GetProperty("TmdbId")} {item.GetProperty("Year")} {item.GetProperty("Title")}"));
        // type=Series limits the search to TV results.
        var tv = await alice.GetAsync("/Requests/Search?query=matrix&type=Series").Json();
        Assert.Equal("tv", tv.EnumerateArray().Single().GetProperty("MediaType").GetString());
        // A blank query and an unknown type both give 400.
        await alice.GetAsync("/Requests/Search?query=%20").Json(400);
        await alice.GetAsync("/Requests/Search?query=matrix&type=anime").Json(400);
    }

    [Fact]
    public async Task Media_GivesDetailsWithSeasons()
    {
        using var server = new StandInServer();
        await server.Configure();
        var alice = server.As("alice");
        // The route type "show" is accepted and answered with TV details, including the season
        // numbers.
        var show = await alice.GetAsync("/Requests/Media/show/1396").Json();
        Assert.Equal("Breaking Bad", show.GetProperty("Title").GetString());
        Assert.Equal([1, 2, 3], show.GetProperty("Seasons").EnumerateArray().Select(season => season.GetInt32()));
        // The same id is unknown as a movie, so the request gives 404.
        await alice.GetAsync("/Requests/Media/movie/1396").Json(404);
        // multi is not accepted for details, and id 0 is rejected as well; both give 400.
        await alice.GetAsync("/Requests/Media/multi/603").Json(400);
        await alice.GetAsync("/Requests/Media/movie/0").Json(400);
    }

    [Fact]
    public async Task Tmdb_WithoutTheRightKey_Gives502()
    {
        using var server = new StandInServer();
        // A blank key ends as 502, with an error message that names the API key.
        await server.Configure(tmdbApiKey: " ");
        var error = await server.As("alice").GetAsync("/Requests/Media/movie/603").Json(502);
        Assert.Contains("API key", error.GetProperty("message").GetString());
        // A key TMDB rejects also ends as 502, not as 401.
        await server.Configure(tmdbApiKey: "wrong-key");
        await server.As("alice").GetAsync("/Requests/Search?query=matrix").Json(502);
    }

    [Fact]
    public async Task TmdbRequest_StoresTmdbsTitleAndRefusesOverlaps()
    {
        using var server = new StandInServer();
        await server.Configure();
        var alice = server.As("alice");
        // Local helper that submits for alice and expects 200 unless another status is given.
        Task<JsonElement> Submit(object body, int status = 200) => alice.PostAsJsonAsync("/Requests", body).Json(status);
        var show = await Submit(new { MediaType = "tv", TmdbId = 1396, AllSeasons = false, Seasons = new[] { 1, 2 } });
        // Title and year come from TMDB's details for id 1396, not from the request body.
        Assert.Equal("Breaking Bad 2008", $"{show.GetProperty("Title")} {show.GetProperty("Year")}");
        // Season 2 is already requested, so an overlapping season list gives 409.
        await Submit(new { MediaType = "tv", TmdbId = 1396, AllSeasons = false, Seasons = new[] { 2 } }, 409);
        // Season 3 does not overlap any earlier request, so it is accepted.
        await Submit(new { MediaType = "tv", TmdbId = 1396, AllSeasons = false, Seasons = new[] { 3 } });
        // AllSeasons false with no season list gives 400.
        await Submit(new { MediaType = "tv", TmdbId = 1396, AllSeasons = false }, 400);
        await Submit(new { MediaType = "movie", TmdbId = 603 });
        await Submit(new { MediaType = "movie", TmdbId = 603 }, 409);
        // An id TMDB does not know gives 404.
        await Submit(new { MediaType = "movie", TmdbId = 999 }, 404);
        // With seasons turned off, a season list is ignored and the request is stored as all
        // seasons, with Seasons null.
        await server.Configure(seasons: false);
        var whole = await Submit(new { MediaType = "tv", TmdbId = 1399, AllSeasons = false, Seasons = new[] { 1 } });
        Assert.True(whole.GetProperty("AllSeasons").GetBoolean());
        Assert.Equal(JsonValueKind.Null, whole.GetProperty("Seasons").ValueKind);
    }

    [Fact]
    public async Task PageAndAssets_AreServed()
    {
        using var server = new StandInServer();
        var client = server.As(null);
        // The page refers to its script under /Requests/Assets/.
        Assert.Contains("/Requests/Assets/request.js", await client.GetStringAsync("/Requests/Page"));
        foreach (var name in new[] { "request.js", "request.css", "nav-loader.js" })
        {
            Assert.NotEmpty(await client.GetStringAsync("/Requests/Assets/" + name));
        }

        // The configuration page is not served as an asset, so asking for it gives 404.
        await client.GetAsync("/Requests/Assets/configPage.html").Json(404);
    }

    [Fact]
    public async Task NavLoader_IsPatchedOnDiskOnce_OrServedThroughFileTransformation()
    {
        string dataDir;
        // The first server is disposed of before a second one starts on the same data directory,
        // so the startup patch of index.html runs twice against one file.
        using (var server = new StandInServer())
        {
            dataDir = server.DataDir;
        }

        using (new StandInServer(dataDir))
        {
        }

        // Even after two startups, the file on disk holds the loader only once.
        Assert.Single(File.ReadAllText(Path.Combine(dataDir, "WebPath", "index.html")).Split("nav-loader.js")[1..]);

        // With file transformation, the served page carries the loader while index.html on disk
        // stays unpatched.
        using var withFileTransformation = new StandInServer(fileTransformation: true);
        var served = await withFileTransformation.As(null).GetStringAsync("/web/index.html");
        Assert.Single(served.Split("nav-loader.js")[1..]);
        Assert.DoesNotContain("nav-loader.js", File.ReadAllText(Path.Combine(withFileTransformation.DataDir, "WebPath", "index.html")));
    }
}
