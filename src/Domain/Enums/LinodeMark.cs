namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

/// <summary>
/// A fact about a service that the panel holds and that a reading of the API cannot replace.
/// </summary>
public enum LinodeMark
{
    /// <summary>
    /// Whether the panel has suspended the service, which is what the panel's own status
    /// answers. Echoed back on each reconcile rather than guessed from power state.
    /// </summary>
    Suspended = 1,

    /// <summary>
    /// Whether the service should be running again once what was asked of it has finished.
    /// A reading cannot answer this for a server that is stopped: one stopped for another
    /// reason looks the same, and booting it at that point would undo what the stop was for.
    /// </summary>
    WasRunning = 2
}
