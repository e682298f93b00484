// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins), which can't be had here: the one
// interface the panel calls a virtual-server provider plug-in through, a method per job.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Hostpanel.Sdk.Plugins;

/// <summary>
/// A provider of virtual servers, as the panel calls it. Each job takes the server row it runs
/// against first.
/// </summary>
public interface IVirtualServerPlugin
{
    Task<PanelConnectionTestResult> TestConnectionAsync(PanelServerConnection server, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        PanelServerConnection server, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        PanelServerConnection server, string region, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        PanelServerConnection server, CancellationToken ct);

    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        PanelServerConnection server, VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<PanelActionResult> StartAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<PanelActionResult> StopAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<PanelActionResult> RebootAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<PanelActionResult> SuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<PanelActionResult> UnsuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        PanelServerConnection server, VirtualServerRebuildContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(
        PanelServerConnection server, PanelChangePackageContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelServerConnection server, PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct);

    /// <summary>One page of the provider's servers; a null cursor is the first page.</summary>
    Task<PanelAccountListResult> ListServersAsync(PanelServerConnection server, string? cursor, CancellationToken ct);
}
