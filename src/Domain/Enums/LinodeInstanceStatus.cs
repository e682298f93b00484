namespace Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

/// <summary>The statuses Linode reports for a Linode.</summary>
public enum LinodeInstanceStatus
{
    /// <summary>
    /// A value this library does not know - see <see cref="LinodeInstance"/> for what the domain
    /// does with it.
    /// </summary>
    Unknown,
    /// <summary>
    /// Unknown stays first so a defaulted value is Unknown. Each member below matches one spelling
    /// in LinodeInstanceStatuses.
    /// </summary>
    Running,
    Offline,
    Stopped,
    Booting,
    Rebooting,
    ShuttingDown,
    Provisioning,
    Busy,
    Deleting,
    Migrating,
    Rebuilding,
    Cloning,
    Restoring,

    /// <summary>The machine is suspended for billing. See <see cref="LinodeInstance"/>.</summary>
    BillingSuspension
}
