/*
 * Adapts the panel's virtual-server contract to Linode. Every call turns the server row into an
 * endpoint and builds a fresh LinodeApiClient over the one shared HttpClient, clock, logger and
 * default limits. It then passes that client, with the job's arguments, to one of four operation
 * groups. The groups are built once and share a single LinodeMarkStore over the panel's plug-in
 * store, so marks written by one group are seen by the others. A row that yields no endpoint
 * throws before any request, except in the connection test, which turns it into a failed result.
 */
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Linode.Application;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Storage;

namespace Renrelia.Hostpanel.Plugins.Linode;

/// <summary>
/// The class the panel calls: each job is handed, over a client for the server row it names, to
/// the operation that does it.
/// </summary>
public sealed class LinodePlugin : IVirtualServerPlugin
{
    /// <summary>
    /// Shared by every client built per call; nothing here disposes it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly LinodeReadOperations _read;
    private readonly LinodePowerOperations _power;
    private readonly LinodeLifecycleOperations _lifecycle;
    private readonly LinodeMaintenanceOperations _maintenance;

    public LinodePlugin(HttpClient http, IPluginStore store, ILogger logger, TimeProvider time)
    {
        _http = http;
        _logger = logger;
        _time = time;
        // The one mark store all four groups share is the only state they have in common. Only the
        // read operations also get the clock.
        var marks = new LinodeMarkStore(store);
        _read = new LinodeReadOperations(time, marks);
        _power = new LinodePowerOperations(logger, marks);
        _lifecycle = new LinodeLifecycleOperations(logger, marks);
        _maintenance = new LinodeMaintenanceOperations(logger, marks);
    }

    /// <summary>
    /// Checks the row itself instead of going through Client(server). A row that yields no endpoint
    /// therefore gives a failed result with InvalidCredentials, not an exception.
    /// </summary>
    public Task<PanelConnectionTestResult> TestConnectionAsync(PanelServerConnection server, CancellationToken ct) =>
        LinodeEndpoint.TryCreate(server) is { } endpoint
            ? _read.TestConnectionAsync(Client(endpoint), ct)
            : Task.FromResult(PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials));

    /// <summary>
    /// Each job only picks its group. Reads cover the lists, usage, console and server list.
    /// Lifecycle covers create, terminate and rebuild. Power covers start, stop, reboot, suspend
    /// and unsuspend. Maintenance covers plan and password changes.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        PanelServerConnection server, CancellationToken ct) =>
        _read.ListLocationsAsync(Client(server), ct);

    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        PanelServerConnection server, string region, CancellationToken ct) =>
        _read.ListPlansAsync(Client(server), region, ct);

    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        PanelServerConnection server, CancellationToken ct) =>
        _read.ListImagesAsync(Client(server), ct);

    /// <summary>
    /// The region is taken from the product options under LinodeConfigKeys.Region. When the options
    /// or that key are absent, null is passed on as the region.
    /// </summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        PanelServerConnection server, VirtualServerCreateContext context, CancellationToken ct) =>
        _lifecycle.CreateAsync(Client(server), context, context.ProductOptions?.GetValueOrDefault(LinodeConfigKeys.Region), ct);

    public Task<PanelActionResult> TerminateAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _lifecycle.TerminateAsync(Client(server), service, ct);

    public Task<PanelActionResult> StartAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.StartAsync(Client(server), service, ct);

    public Task<PanelActionResult> StopAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.StopAsync(Client(server), service, ct);

    public Task<PanelActionResult> RebootAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.RebootAsync(Client(server), service, ct);

    public Task<PanelActionResult> SuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.SuspendAsync(Client(server), service, ct);

    public Task<PanelActionResult> UnsuspendAsync(PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _power.UnsuspendAsync(Client(server), service, ct);

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        PanelServerConnection server, VirtualServerRebuildContext context, CancellationToken ct) =>
        _lifecycle.RebuildAsync(Client(server), context, ct);

    public Task<PanelActionResult> ChangePlanAsync(
        PanelServerConnection server, PanelChangePackageContext context, CancellationToken ct) =>
        _maintenance.ChangePlanAsync(Client(server), context, ct);

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelServerConnection server, PanelChangePasswordContext context, CancellationToken ct) =>
        _maintenance.ResetRootPasswordAsync(Client(server), context, ct);

    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _read.UsageAsync(Client(server), service, ct);

    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        PanelServerConnection server, PanelService service, CancellationToken ct) =>
        _read.ConsoleAsync(Client(server), service, ct);

    /// <summary>
    /// The cursor is passed on unchanged, null included.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(PanelServerConnection server, string? cursor, CancellationToken ct) =>
        _read.ListServersAsync(Client(server), cursor, ct);

    /// <summary>The client for a server row; a row that is not Linode's API sends no request.</summary>
    private LinodeApiClient Client(PanelServerConnection server) =>
        Client(LinodeEndpoint.TryCreate(server)
               ?? throw new LinodeApiException(LinodeApiFailureKind.Unexpected, "the server row is not a Linode API endpoint with a token"));

    /// <summary>
    /// A new client per call, so no endpoint or token carries over from one row to the next.
    /// </summary>
    private LinodeApiClient Client(LinodeEndpoint endpoint) => new(_http, endpoint, _time, _logger, LinodeLimits.Default);
}
