/*
 * Exposes the media-request workflow under the Requests route. Anonymous endpoints report
 * configuration status, serve embedded web assets and rewrite Jellyfin's index.html. Signed-in
 * endpoints search and describe titles through the TMDB client, and create, list and cancel
 * requests held in RequestStore. Each endpoint that needs a user resolves it from the claims with
 * GetUserId and checks administrator rights through IUserManager on every call. Create loads all
 * stored requests once and passes them to the duplicate checks, while the approve, reject and
 * fulfill endpoints all go through SetStatusAsync, which loads, changes and writes back a single
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Data;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jellyfin.Plugin.Request.Configuration;
using Jellyfin.Plugin.Request.Hosting;
using Jellyfin.Plugin.Request.Storage;
using Jellyfin.Plugin.Request.Tmdb;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.Request.Api;

/// <summary>
/// REST API for media requests.
/// </summary>
[ApiController]
[Authorize]
[Route("Requests")]
public sealed class RequestController : ControllerBase
{
    /// <summary>
    /// Every read and write of request records in this controller goes through this store.
    /// </summary>
    private readonly RequestStore _store;
    private readonly TmdbClient _tmdbClient;
    private readonly IUserManager _userManager;
    private readonly ILogger<RequestController> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RequestController"/> class.
    /// </summary>
    /// <param name="store">Request store.</param>
    /// <param name="tmdbClient">TMDB client.</param>
    /// <param name="userManager">Jellyfin user manager.</param>
    /// <param name="logger">Logger.</param>
    public RequestController(RequestStore store, TmdbClient tmdbClient, IUserManager userManager, ILogger<RequestController> logger)
    {
        _store = store;
        _tmdbClient = tmdbClient;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Gets plugin configuration status for the current user.
    /// </summary>
    /// <returns>Status payload.</returns>
    [HttpGet("Status")]
    [AllowAnonymous]
    public ActionResult<object> Status()
    {
        // Status allows anonymous callers, so GetUserId may return Guid.Empty; isAdmin
        // short-circuits in that case and never asks the user manager about the empty id.
        // isConfigured only checks that a non-whitespace TMDB key is present, not that it works.
        var config = GetConfig();
        var userId = GetUserId();
        return Ok(new
        {
            isConfigured = !string.IsNullOrWhiteSpace(config.TmdbApiKey),
            requestSubmissionEnabled = config.EnableRequestSubmission,
            allowSeasonSelection = config.AllowSeasonSelection,
            isAuthenticated = userId != Guid.Empty,
            isAdmin = userId != Guid.Empty && IsAdministrator(userId)
        });
    }

    /// <summary>
    /// Gets the request dashboard HTML.
    /// </summary>
    /// <returns>Embedded HTML.</returns>
    [HttpGet("Page")]
    [AllowAnonymous]
    public IActionResult Page()
    {
        // EmbeddedFile finds the page by resource-name suffix and marks the response as not
        // cacheable.
        return EmbeddedFile("Web.requestPage.html", "text/html; charset=utf-8");
    }

    /// <summary>
    /// Injects the navigation loader into Jellyfin index.html.
    /// </summary>
    /// <param name="payload">Receives <see cref="IndexHtmlPatchPayload.Contents"/>.</param>
    [HttpPost("TransformIndexHtml")]
    [AllowAnonymous]
    public ContentResult TransformIndexHtml([FromBody] IndexHtmlPatchPayload? payload)
    {
        // A missing body or null Contents becomes an empty string, so the injector always gets a
        // non-null string and the response is always HTML.
        var contents = WebNavInjector.InjectHtml(payload?.Contents ?? string.Empty);
        return Content(contents, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Serves embedded plugin assets used by the request dashboard.
    /// </summary>
    /// <param name="assetName">Asset identifier.</param>
    /// <returns>Embedded asset response.</returns>
    [HttpGet("Assets/{assetName}")]
    [AllowAnonymous]
    public IActionResult Asset(string assetName)
    {
        // Only these three fixed names map to resources; any other value, including one that looks
        // like a path, falls to the null arm and returns 404, so the route text never reaches the
        // resource lookup.
        var (resourceSuffix, contentType) = assetName switch
        {
            "request.js" => ("Web.request.js", "application/javascript; charset=utf-8"),
            "request.css" => ("Web.request.css", "text/css; charset=utf-8"),
            "nav-loader.js" => ("Web.nav-loader.js", "application/javascript; charset=utf-8"),
            _ => (null, null)
        };

        // Both tuple members come from the same arm, so contentType is non-null whenever
        // resourceSuffix is, which is why the null-forgiving operator is used.
        return resourceSuffix == null ? NotFound() : EmbeddedFile(resourceSuffix, contentType!);
    }

    /// <summary>
    /// Searches TMDB by title.
    /// </summary>
    /// <param name="query">Search text.</param>
    /// <param name="type">movie, tv, or multi (default multi).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Search results.</returns>
    [HttpGet("Search")]
    public async Task<ActionResult<IReadOnlyList<TmdbSearchItem>>> Search(
        [FromQuery] string query,
        [FromQuery] string type = "multi",
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return BadRequest(new { message = "Query is required." });
        }

        // An omitted or empty type becomes "multi" and "series" or "show" become "tv"; for example
        // type=Show searches "tv", while type=music returns 400.
        var mediaType = NormalizeMediaTypeFilter(type);
        if (mediaType == null)
        {
            return BadRequest(new { message = "type must be movie, tv, or multi." });
        }

        try
        {
            // Surrounding whitespace is trimmed from the query before it is sent; results are
            // passed back unchanged.
            var results = await _tmdbClient.SearchAsync(query.Trim(), mediaType, cancellationToken).ConfigureAwait(false);
            return Ok(results);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Only these three exception types become a 502 carrying the exception message;
            // TaskCanceledException covers both timeouts and cancellation through the request
            // token. Any other exception propagates to the framework.
            _logger.LogWarning(ex, "TMDB search failed");
            return StatusCode(StatusCodes.Status502BadGateway, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Gets TMDB media details including seasons for TV.
    /// </summary>
    /// <param name="type">movie or tv.</param>
    /// <param name="tmdbId">TMDB id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Media detail.</returns>
    [HttpGet("Media/{type}/{tmdbId:int}")]
    public async Task<ActionResult<TmdbMediaDetail>> Media(string type, int tmdbId, CancellationToken cancellationToken = default)
    {
        var mediaType = NormalizeMediaType(type);
        // Unlike Search, this uses NormalizeMediaType, which has no "multi" arm, so "multi" or an
        // empty type returns 400.
        if (mediaType == null || tmdbId <= 0)
        {
            return BadRequest(new { message = "type must be movie or tv and tmdbId must be positive." });
        }

        try
        {
            var detail = await _tmdbClient.GetDetailsAsync(mediaType, tmdbId, cancellationToken).ConfigureAwait(false);
            // A null detail means TMDB has no such title, which is reported as 404 rather than as
            // an upstream failure.
            if (detail == null)
            {
                return NotFound();
            }

            return Ok(detail);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "TMDB detail failed for {Type}/{TmdbId}", mediaType, tmdbId);
            return StatusCode(StatusCodes.Status502BadGateway, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Lists requests (admins see all; users see own).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Requests.</returns>
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<MediaRequest>>> List(CancellationToken cancellationToken)
    {
        // The class-level Authorize attribute does not guarantee that a usable id is present,
        // because GetUserId returns Guid.Empty when no claim parses, so the empty id is checked
        // here.
        var userId = GetUserId();
        if (userId == Guid.Empty)
        {
            return Unauthorized();
        }

        var all = await _store.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (IsAdministrator(userId))
        {
            // Administrators get every stored request, newest CreatedAtUtc first.
            return Ok(all.OrderByDescending(item => item.CreatedAtUtc).ToList());
        }

        // Other users see only the requests they created, in the same newest-first order.
        return Ok(all.Where(item => item.RequestedByUserId == userId).OrderByDescending(item => item.CreatedAtUtc).ToList());
    }

    /// <summary>
    /// Submits a request for a TMDB title or a custom one.
    /// </summary>
    /// <param name="body">The request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The stored request.</returns>
    [HttpPost]
    public async Task<ActionResult<MediaRequest>> Create([FromBody] CreateRequestDto body, CancellationToken cancellationToken)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty)
        {
            return Unauthorized(new { message = "You must be signed in." });
        }

        var config = GetConfig();
        // The submission switch is checked before the body is validated, so while submission is
        // disabled even a malformed body gets 403.
        if (!config.EnableRequestSubmission)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "Request submission is disabled." });
        }

        var mediaType = NormalizeMediaType(body.MediaType);
        if (mediaType == null)
        {
            return BadRequest(new { message = "mediaType must be movie or tv." });
        }

        // The full list is read once and reused by whichever duplicate check runs below.
        var existing = await _store.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Every new request starts as Pending with a fresh id and the current UTC time. The user
        // name falls back to empty when the user manager returns no user, and whitespace-only
        // notes are stored as null.
        var request = new MediaRequest
        {
            Id = Guid.NewGuid(),
            RequestedByUserId = userId,
            RequestedByUserName = _userManager.GetUserById(userId)?.Username ?? string.Empty,
            IsCustom = body.IsCustom,
            MediaType = mediaType,
            Notes = string.IsNullOrWhiteSpace(body.Notes) ? null : body.Notes.Trim(),
            Status = RequestStatus.Pending,
            CreatedAtUtc = DateTime.UtcNow
        };

        // Custom requests take their title and year from the body and never contact TMDB; TMDB
        // requests ignore body.Title and take the title and year from the fetched details.
        if (body.IsCustom)
        {
            if (string.IsNullOrWhiteSpace(body.Title))
            {
                return BadRequest(new { message = "Title is required." });
            }

            request.Title = body.Title.Trim();
            request.Year = body.Year;
            // Only custom requests are compared here; a TMDB request with the same title does not
            // conflict.
            if (HasCustomDuplicate(existing, userId, mediaType, request.Title, request.Year))
            {
                return Conflict(new { message = "You have already requested this title." });
            }
        }
        else
        {
            if (body.TmdbId <= 0)
            {
                return BadRequest(new { message = "tmdbId must be positive." });
            }

            TmdbMediaDetail? detail;
            try
            {
                // Fetching the details confirms that the id exists and supplies the stored title
                // and year.
                detail = await _tmdbClient.GetDetailsAsync(mediaType, body.TmdbId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(ex, "TMDB detail failed for {Type}/{TmdbId}", mediaType, body.TmdbId);
                return StatusCode(StatusCodes.Status502BadGateway, new { message = ex.Message });
            }

            if (detail == null)
            {
                return NotFound(new { message = "TMDB title not found." });
            }

            // Movies, and shows when season selection is off, are requested whole.
            request.AllSeasons = mediaType == "movie" || !config.AllowSeasonSelection || body.AllSeasons;
            // Reaching this branch means a TV show, season selection enabled and the body not
            // asking for all seasons; for example tv with AllowSeasonSelection on, AllSeasons
            // false and Seasons [1,2] stores seasons 1 and 2, while an empty or null list gives
            // 400.
            if (!request.AllSeasons)
            {
                if (body.Seasons is not { Count: > 0 })
                {
                    return BadRequest(new { message = "Select at least one season." });
                }

                // The body's list is stored as given; season numbers are not checked against the
                // TMDB detail.
                request.Seasons = body.Seasons;
            }

            request.TmdbId = body.TmdbId;
            request.Title = detail.Title;
            request.Year = detail.Year;
            // Runs after Title and Year are set from TMDB but compares only type, TMDB id and
            // seasons.
            if (HasDuplicate(existing, userId, mediaType, request.TmdbId, request.AllSeasons, request.Seasons))
            {
                return Conflict(new { message = "You have already requested this title." });
            }
        }

        // The request is persisted only after every check above has passed, and the same object is
        // returned.
        await _store.AddAsync(request, cancellationToken).ConfigureAwait(false);
        return Ok(request);
    }

    /// <summary>
    /// Approves a request (administrators only).
    /// </summary>
    /// <param name="id">Request id.</param>
    /// <param name="body">Optional admin note.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Updated request.</returns>
    [HttpPost("{id:guid}/approve")]
    public Task<ActionResult<MediaRequest>> Approve(Guid id, [FromBody] AdminNoteDto? body, CancellationToken cancellationToken)
    {
        // Approve, Reject and Fulfill share SetStatusAsync, which does the sign-in and
        // administrator checks.
        return SetStatusAsync(id, RequestStatus.Approved, body?.AdminNote, cancellationToken);
    }

    /// <summary>
    /// Rejects a request (administrators only).
    /// </summary>
    /// <param name="id">Request id.</param>
    /// <param name="body">Optional admin note.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Updated request.</returns>
    [HttpPost("{id:guid}/reject")]
    public Task<ActionResult<MediaRequest>> Reject(Guid id, [FromBody] AdminNoteDto? body, CancellationToken cancellationToken)
    {
        return SetStatusAsync(id, RequestStatus.Rejected, body?.AdminNote, cancellationToken);
    }

    /// <summary>
    /// Marks a request as fulfilled (administrators only).
    /// </summary>
    /// <param name="id">Request id.</param>
    /// <param name="body">Optional admin note.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Updated request.</returns>
    [HttpPost("{id:guid}/fulfill")]
    public Task<ActionResult<MediaRequest>> Fulfill(Guid id, [FromBody] AdminNoteDto? body, CancellationToken cancellationToken)
    {
        return SetStatusAsync(id, RequestStatus.Fulfilled, body?.AdminNote, cancellationToken);
    }

    /// <summary>
    /// Deletes a request (administrators or owner while pending).
    /// </summary>
    /// <param name="id">Request id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>No content or error.</returns>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty)
        {
            return Unauthorized(new { message = "You must be signed in." });
        }

        var request = await _store.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (request == null)
        {
            return NotFound(new { message = "Request not found." });
        }

        // Administrators may delete any request in any status; other users only their own and only
        // while it is Pending, so an owner gets 403 once the request has been approved.
        if (!IsAdministrator(userId))
        {
            if (request.RequestedByUserId != userId || request.Status != RequestStatus.Pending)
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { message = "You can only cancel your own pending requests." });
            }
        }

        await _store.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        return NoContent();
    }

    /// <summary>
    /// Sets the new status whatever the current one is, so a Rejected request can later be Approved
    /// or a Fulfilled one returned to Approved. The updated record is written back through the
    /// store and returned.
    /// </summary>
    private async Task<ActionResult<MediaRequest>> SetStatusAsync(Guid id, RequestStatus status, string? adminNote, CancellationToken cancellationToken)
    {
        var userId = GetUserId();
        if (userId == Guid.Empty)
        {
            return Unauthorized(new { message = "You must be signed in." });
        }

        if (!IsAdministrator(userId))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "Administrator access is required." });
        }

        var existing = await _store.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        if (existing == null)
        {
            return NotFound(new { message = "Request not found." });
        }

        existing.Status = status;
        // A blank note leaves any earlier AdminNote in place rather than clearing it.
        if (!string.IsNullOrWhiteSpace(adminNote))
        {
            existing.AdminNote = adminNote.Trim();
        }

        await _store.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
        return Ok(existing);
    }

    /// <summary>
    /// Conflicts only with the same user's non-custom requests of the same type and TMDB id that
    /// are still Pending or Approved; Rejected and Fulfilled ones never block a new request. Movies
    /// match outright. For TV, either side covering all seasons is a conflict, otherwise shared
    /// season numbers are: an existing Pending request for [1,2] blocks a new [2,3] through season
    /// 2, but not a new [3].
    /// </summary>
    private static bool HasDuplicate(
        IReadOnlyList<MediaRequest> existing,
        Guid userId,
        string mediaType,
        int tmdbId,
        bool allSeasons,
        List<int>? seasons)
    {
        foreach (var item in existing)
        {
            if (item.RequestedByUserId != userId
                || item.IsCustom
                || !item.MediaType.Equals(mediaType, StringComparison.OrdinalIgnoreCase)
                || item.TmdbId != tmdbId)
            {
                continue;
            }

            if (item.Status is not (RequestStatus.Pending or RequestStatus.Approved))
            {
                continue;
            }

            // mediaType is already normalized by the caller, so the exact literal comparison is
            // enough.
            if (mediaType == "movie")
            {
                return true;
            }

            if (item.AllSeasons || allSeasons)
            {
                return true;
            }

            // A null season list on either side is treated as overlapping.
            if (item.Seasons == null || seasons == null || item.Seasons.Intersect(seasons).Any())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Titles compare case-insensitively, and a year only tells two requests apart when both have
    /// one: with an existing "Dune" 1984, a new "dune" with no year is a duplicate, while "Dune"
    /// 2021 is not.
    /// </summary>
    private static bool HasCustomDuplicate(
        IReadOnlyList<MediaRequest> existing,
        Guid userId,
        string mediaType,
        string title,
        int? year)
    {
        foreach (var item in existing)
        {
            if (item.RequestedByUserId != userId
                || !item.IsCustom
                || !item.MediaType.Equals(mediaType, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (item.Status is not (RequestStatus.Pending or RequestStatus.Approved))
            {
                continue;
            }

            if (item.Title.Equals(title, StringComparison.OrdinalIgnoreCase) && (!year.HasValue || !item.Year.HasValue || year.Value == item.Year.Value))
            {
                return true;
            }
        }

        return false;
    }

    private static PluginConfiguration GetConfig()
    {
        // Before the plugin instance is set, a default configuration is used, so callers never
        // receive null.
        return Plugin.Instance?.Configuration ?? new PluginConfiguration();
    }

    private Guid GetUserId()
    {
        // Several claim types are tried in order, ending with any claim whose type ends in
        // "/nameidentifier" or equals "userid".
        var candidates = new[]
        {
            User.FindFirstValue(ClaimTypes.NameIdentifier),
            User.FindFirstValue("sub"),
            User.FindFirstValue("Jellyfin-UserId"),
            User.FindFirstValue("http://jellyfin.media/claims/user-id"),
            User.Claims.FirstOrDefault(claim => claim.Type.EndsWith("/nameidentifier", StringComparison.OrdinalIgnoreCase)
                || claim.Type.Equals("userid", StringComparison.OrdinalIgnoreCase))?.Value
        };

        foreach (var raw in candidates)
        {
            // The first value that parses to a non-empty Guid wins; a value such as "abc" fails to
            // parse and the next candidate is tried. If none parse, Guid.Empty is returned, which
            // callers treat as not signed in.
            if (Guid.TryParse(raw, out var id) && id != Guid.Empty)
            {
                return id;
            }
        }

        return Guid.Empty;
    }

    private bool IsAdministrator(Guid userId)
    {
        // The user is looked up on every call, and an id with no matching user counts as not an
        // administrator.
        var user = _userManager.GetUserById(userId);
        return user is not null && user.HasPermission(PermissionKind.IsAdministrator);
    }

    private static string? NormalizeMediaType(string? value)
    {
        // Trimmed and compared case-insensitively, so " TV " and "Series" both become "tv"; a null
        // input gives null.
        return value?.Trim().ToLowerInvariant() switch
        {
            "movie" => "movie",
            "tv" or "series" or "show" => "tv",
            _ => null
        };
    }

    private static string? NormalizeMediaTypeFilter(string? value)
    {
        // Same mapping as NormalizeMediaType plus a "multi" arm that also takes empty and null, so
        // a missing filter searches both movies and TV.
        return value?.Trim().ToLowerInvariant() switch
        {
            "movie" => "movie",
            "tv" or "series" or "show" => "tv",
            "multi" or "" or null => "multi",
            _ => null
        };
    }

    private IActionResult EmbeddedFile(string resourceSuffix, string contentType)
    {
        // The header is set before the lookup, so 404 responses from here also carry it.
        Response.Headers.CacheControl = "no-store, max-age=0";
        var assembly = typeof(RequestController).Assembly;
        // Takes the first manifest resource whose name ends with the suffix, using ordinal
        // comparison.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(resourceSuffix, StringComparison.Ordinal));
        if (resourceName == null)
        {
            return NotFound();
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            return NotFound();
        }

        using var reader = new StreamReader(stream);
        // The whole resource is read as text, with StreamReader's default UTF-8 decoding.
        return Content(reader.ReadToEnd(), contentType);
    }
}
