/*
 * Turns the lower-case status strings Linode reports into LinodeInstanceStatus values through one
 * Parse switch. Any spelling not listed here becomes Unknown rather than an error, and
 * LinodeInstance.PowerStateWhen maps Unknown to a null power state.
 */
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>The spellings Linode uses for a Linode's status, in the one place every reader of them parses through.</summary>
public static class LinodeInstanceStatuses
{
    /// <summary>
    /// Parse compares these with ordinal, case-sensitive equality, so "Running" with a capital
    /// letter would parse as Unknown.
    /// </summary>
    public const string Running = "running";
    public const string Offline = "offline";
    public const string Stopped = "stopped";
    public const string Booting = "booting";
    public const string Rebooting = "rebooting";
    public const string ShuttingDown = "shutting_down";
    public const string Provisioning = "provisioning";
    public const string Busy = "busy";
    public const string Deleting = "deleting";
    public const string Migrating = "migrating";
    public const string Rebuilding = "rebuilding";
    public const string Cloning = "cloning";
    public const string Restoring = "restoring";
    /// <summary>
    /// Each constant has exactly one enum member, but Unknown has no spelling because it only
    /// stands for strings not matched here.
    /// </summary>
    public const string BillingSuspension = "billing_suspension";

    /// <summary>
    /// A null status matches no constant and falls to the discard arm, so Parse returns Unknown and
    /// never throws.
    /// </summary>
    public static LinodeInstanceStatus Parse(string status) => status switch
    {
        Running => LinodeInstanceStatus.Running,
        Offline => LinodeInstanceStatus.Offline,
        Stopped => LinodeInstanceStatus.Stopped,
        Booting => LinodeInstanceStatus.Booting,
        Rebooting => LinodeInstanceStatus.Rebooting,
        ShuttingDown => LinodeInstanceStatus.ShuttingDown,
        Provisioning => LinodeInstanceStatus.Provisioning,
        Busy => LinodeInstanceStatus.Busy,
        Deleting => LinodeInstanceStatus.Deleting,
        Migrating => LinodeInstanceStatus.Migrating,
        Rebuilding => LinodeInstanceStatus.Rebuilding,
        Cloning => LinodeInstanceStatus.Cloning,
        Restoring => LinodeInstanceStatus.Restoring,
        BillingSuspension => LinodeInstanceStatus.BillingSuspension,

        _ => LinodeInstanceStatus.Unknown
    };
}
