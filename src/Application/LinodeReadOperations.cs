/*
 * Serves the panel's read requests by calling whichever ILinodeApi is passed into each method, and
 * turns each LinodeResult failure into a panel refusal reason. Reads about one server first go
 * through LinodeInstanceAccess.LoadAsync, so a failed load becomes a refusal the same way in each
 * of them. The suspended mark is kept in ILinodeMarks because Linode has no such state, and it is
 * read for each server reported. Usage readings are stamped from the injected TimeProvider.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Linode.Application;

/// <summary>
/// Answers the panel's questions on the hosting account's behalf, over whatever API instance
/// <see cref="ILinodeApi"/> was constructed with. A method here never knows there is more than one.
/// </summary>
internal sealed class LinodeReadOperations
{
    /// <summary>
    /// The clock used to stamp usage readings, so the sample time follows whatever provider the
    /// host supplies.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Holds the suspended mark, which is read once for each server reported.
    /// </summary>
    private readonly ILinodeMarks _marks;

    public LinodeReadOperations(TimeProvider time, ILinodeMarks marks)
    {
        _time = time;
        _marks = marks;
    }

    /// <summary>
    /// A reading is returned even for a stopped or suspended server, and a failed metrics call does
    /// not refuse it.
    /// </summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure) return LinodeInstanceAccess.ValueFor<VirtualServerUsage>(failure);

        var instance = loaded.Value!;
        var suspended = await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct);
        // The empty default, kept when the server is off, suspended, or its metrics call fails, so
        // the sampled fields come back null.
        var metrics = new LinodeMetrics(null, null);
        if (!suspended && instance.IsRunning)
        {
            var sampled = await api.GetMetricsAsync(instance.Id, ct);
            // A metrics failure leaves the default in place, and the rest of the reading is still
            // returned.
            if (sampled.Failure is null) metrics = sampled.Value!;
        }

        // The power state takes suspension into account, and CpuPercent is given the vCPU count.
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            instance.PowerStateWhen(suspended),
            metrics.CpuPercent(instance.Vcpus),
            null,
            instance.MemoryBytes,
            null,
            instance.DiskBytes,
            metrics.TransferUsedBytes,
            instance.BandwidthBytes,
            _time.GetUtcNow()));
    }

    /// <summary>
    /// The server is still loaded so that a failed load is refused for its own reason. A server
    /// that loads always gets NotSupported rather than a console.
    /// </summary>
    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        ILinodeApi api, PanelService service, CancellationToken ct)
    {
        var loaded = await LinodeInstanceAccess.LoadAsync(api, service, ct);
        return loaded.Failure is { } failure
            ? LinodeInstanceAccess.ValueFor<VirtualServerConsole>(failure)
            : ValueResult<VirtualServerConsole, PanelRefusalReason>.NotSupported();
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        ILinodeApi api, CancellationToken ct)
    {
        var found = await api.ListImagesAsync(ct);
        // Each list method passes Linode's failure through ToRefusal, so the panel only ever sees
        // its own refusal reasons.
        if (found.Failure is { } failure) return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(failure.ToRefusal());
        return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(found.Value!);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        ILinodeApi api, string region, CancellationToken ct)
    {
        // The region is checked locally before any request, so a null or unknown region costs no
        // call and is answered BadRequest.
        if (region is null || !LinodeRegions.IsValid(region))
            return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(PanelRefusalReason.BadRequest);

        var found = await api.ListPlansAsync(region, ct);
        if (found.Failure is { } failure) return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(failure.ToRefusal());
        return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(found.Value!);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        ILinodeApi api, CancellationToken ct)
    {
        var found = await api.ListLocationsAsync(ct);
        if (found.Failure is { } failure) return ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Refused(failure.ToRefusal());
        return ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Done(found.Value!);
    }

    public async Task<PanelAccountListResult> ListServersAsync(
        ILinodeApi api, string? cursor, CancellationToken ct)
    {
        // Refused, never clamped: a tampered cursor is not a position, and reading it as one
        // would skip instances already reconciled and never return them.
        if (cursor is not null && !LinodePaging.IsValidCursor(cursor))
            return PanelAccountListResult.Refused(PanelRefusalReason.BadRequest);

        var listed = await api.ListInstancesAsync(cursor, ct);
        if (listed.Failure is { } failure) return PanelAccountListResult.Refused(failure.ToRefusal());

        var accounts = new List<PanelAccount>();
        foreach (var instance in listed.Value!.Items)
        {
            // One mark read per instance after the single list call, so a page of 25 servers makes
            // 25 reads.
            var suspended = await _marks.IsSetAsync(instance.Id, LinodeMark.Suspended, ct);
            // Reference becomes the panel's external id and the label its external reference.
            // ObservedAt is left null.
            accounts.Add(new PanelAccount(
                ExternalId: instance.Reference,
                ExternalReference: instance.Label,
                Status: suspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
                PackageRef: instance.PlanId,
                ObservedAt: null));
        }

        // NextCursor is handed back as it is, and the panel pages by passing it into the next
        // call.
        return PanelAccountListResult.Page(accounts, listed.Value.NextCursor);
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(ILinodeApi api, CancellationToken ct)
    {
        try
        {
            // The first page of instances serves as the probe, so it needs both a working token
            // and a reachable API.
            var listed = await api.ListInstancesAsync(cursor: null, ct);
            // Total is used when Linode reports it; otherwise the first page's count is used, so a
            // null Total with 25 items gives 25. NotFound is reported as Unreachable, and any
            // other failure value throws.
            return listed.Failure switch
            {
                null => PanelConnectionTestResult.Connected(total: listed.Value!.Total ?? listed.Value.Items.Count),
                LinodeFailure.AccessDenied => PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials),
                LinodeFailure.NotFound => PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable),
                _ => throw new InvalidOperationException("The failure is a value this code does not handle.")
            };
        }
        catch (Domain.Exceptions.LinodeApiException)
        {
            // Any LinodeApiException is reported as Unreachable instead of propagating.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }
    }
}
