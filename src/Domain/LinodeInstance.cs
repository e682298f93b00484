using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// A Linode as the provider reports it - the one place this plug-in reads a Linode's status
/// and machine.
/// </summary>
/// <remarks>
/// <see cref="Vcpus"/> is the figure the CPU measure is compared against: a raw rate is meaningless
/// without it.
/// </remarks>
public sealed record LinodeInstance(
    long Id,
    string Label,
    LinodeInstanceStatus Status,
    string PlanId,
    string Region,
    IReadOnlyList<string> Tags,
    string? Ipv4Address,
    string? Ipv6Address,
    long? MemoryBytes,
    long? DiskBytes,
    long? BandwidthBytes,
    int? Vcpus)
{
    /// <summary>The Linode's value for the service's <c>server_id</c> column.</summary>
    public string Reference => LinodeReferences.Format(Id);

    /// <summary>True only for <see cref="LinodeInstanceStatus.Running"/>.</summary>
    public bool IsRunning => Status == LinodeInstanceStatus.Running;

    /// <summary>True for a guest that is off - offline or stopped.</summary>
    public bool IsPoweredOff => Status is LinodeInstanceStatus.Offline or LinodeInstanceStatus.Stopped;

    /// <summary>
    /// True when the guest is in a steady state - running or off - and so can be started, stopped
    /// or rebooted now.
    /// </summary>
    public bool IsSettled => IsRunning || IsPoweredOff;

    /// <summary>
    /// The instance's managed state translated for the SDK, or null when it is between states and
    /// neither is honest.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="suspended"/> is what the database knows that Linode does not, and it
    /// outranks what the machine reports.
    /// </para>
    /// <para>
    /// <see cref="LinodeInstanceStatus.BillingSuspension"/> is reported as
    /// <see cref="VirtualServerPowerState.Suspended"/>.
    /// </para>
    /// <para>
    /// A Linode that is <see cref="LinodeInstanceStatus.ShuttingDown"/>, <see
    /// cref="LinodeInstanceStatus.Deleting"/> or of an unknown status is left to the poll rather
    /// than guessed at.
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">The status is a value this code does not handle.</exception>
    public VirtualServerPowerState? PowerStateWhen(bool suspended)
    {
        // The database mark is checked before Status, so a suspended Linode reads Suspended even
        // while the machine reports running or off.
        if (suspended)
        {
            return VirtualServerPowerState.Suspended;
        }

        // Every named status has an arm here. A member added to the enum without one reaches the
        // throwing default instead of quietly mapping to some state.
        return Status switch
        {
            LinodeInstanceStatus.Running => VirtualServerPowerState.Running,
            LinodeInstanceStatus.Offline or LinodeInstanceStatus.Stopped => VirtualServerPowerState.Stopped,
            LinodeInstanceStatus.BillingSuspension => VirtualServerPowerState.Suspended,
            LinodeInstanceStatus.Booting
                or LinodeInstanceStatus.Rebooting
                or LinodeInstanceStatus.Provisioning
                or LinodeInstanceStatus.Busy
                or LinodeInstanceStatus.Migrating
                or LinodeInstanceStatus.Rebuilding
                or LinodeInstanceStatus.Cloning
                or LinodeInstanceStatus.Restoring => VirtualServerPowerState.NotManageable,
            LinodeInstanceStatus.ShuttingDown or LinodeInstanceStatus.Deleting or LinodeInstanceStatus.Unknown
                => null,
            _ => throw new InvalidOperationException("The instance has a status this code does not handle.")
        };
    }
}
