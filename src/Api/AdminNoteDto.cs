/*
 * Carries the optional administrator note text sent to the request API.
 */
namespace Jellyfin.Plugin.Request.Api;

public sealed class AdminNoteDto
{
    public string? AdminNote { get; set; }
}
