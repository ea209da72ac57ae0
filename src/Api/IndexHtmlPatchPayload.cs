namespace Jellyfin.Plugin.Request.Api;

/// <summary>
/// Body of the File Transformation endpoint: the page to patch.
/// </summary>
public sealed class IndexHtmlPatchPayload
{
    public string? Contents { get; set; }
}
