namespace Jellyfin.Plugin.Request.Storage;

/// <summary>
/// Request lifecycle status.
/// </summary>
public enum RequestStatus
{
    /// <summary>
    /// Awaiting administrator review.
    /// </summary>
    Pending,

    /// <summary>
    /// Approved by an administrator.
    /// </summary>
    Approved,

    /// <summary>
    /// Denied by an administrator.
    /// </summary>
    Rejected,

    /// <summary>
    /// Completed and reflected in the library.
    /// </summary>
    Fulfilled
}
