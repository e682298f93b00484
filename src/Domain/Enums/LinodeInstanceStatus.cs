namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

/// <summary>
/// The statuses Linode reports for a Linode. Every value here is something a live instance
/// reports — there is no "doesn't exist" in it, because a destroyed instance has no status at all.
/// </summary>
public enum LinodeInstanceStatus
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value is none of these statuses. Each member up to
    /// <see cref="BillingSuspension"/> matches one spelling in LinodeInstanceStatuses.
    /// </summary>
    Running = 1,
    Offline = 2,
    Stopped = 3,
    Booting = 4,
    Rebooting = 5,
    ShuttingDown = 6,
    Provisioning = 7,
    Busy = 8,
    Deleting = 9,
    Migrating = 10,
    Rebuilding = 11,
    Cloning = 12,
    Restoring = 13,

    /// <summary>
    /// The machine is suspended for billing. This is Linode's own suspension, separate from the
    /// panel's Suspended mark. See <see cref="LinodeInstance"/>.
    /// </summary>
    BillingSuspension = 14,

    /// <summary>
    /// A status Linode reports that this version of the plugin does not name - see
    /// <see cref="LinodeInstance"/> for what the domain does with it.
    /// </summary>
    Unknown = 15
}
