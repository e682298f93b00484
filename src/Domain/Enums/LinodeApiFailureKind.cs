namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

/// <summary>
/// How a failure of the API itself is handled — the general decision, as distinct from which
/// operation it happened in.
/// </summary>
public enum LinodeApiFailureKind
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value is no kind at all.
    /// </summary>
    Unexpected = 1,
    RateLimited = 2,
    ServerError = 3,
    Unreachable = 4,
    TimedOut = 5,

    /// <summary>
    /// Whether the operation reached Linode is not known, so it did not leave a definite outcome.
    /// </summary>
    Unsettled = 6
}
