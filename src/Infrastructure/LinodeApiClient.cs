/*
 * Adapts the Linode REST API to the ILinodeApi contract: reads, plan and location catalogs, and
 * instance changes. Every request goes through one LinodeSender, and each result is checked for a
 * Failure before its value is mapped. Paged lists are gathered by ReadAllAsync, which follows
 * cursors until none is left. Writes that change an instance's state then poll through
 * LinodeWaiter, which reads the instance back with this class's own GetInstanceAsync, until a
 * target state is reached. Errors from any step are returned as failed results rather than thrown,
 * except for a cursor that fails validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

internal sealed class LinodeApiClient : ILinodeApi
{
    /// <summary>
    /// RebuildAsync always asks for the instance to be booted after the rebuild, so its wait below
    /// targets a running instance.
    /// </summary>
    private const bool BootAfterwards = true;
    /// <summary>
    /// Sent with every resize so a move to a larger plan may also grow the disks.
    /// </summary>
    private const bool GrowDisks = true;

    private readonly LinodeSender _sender;
    /// <summary>
    /// Built with GetInstanceAsync as its reader, so polling uses the same request and mapping path
    /// as a normal instance read.
    /// </summary>
    private readonly LinodeWaiter _waiter;

    public LinodeApiClient(
        HttpClient http,
        LinodeEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        LinodeLimits limits)
    {
        _sender = new LinodeSender(http, endpoint, logger, limits, time);
        _waiter = new LinodeWaiter(GetInstanceAsync, time);
    }

    // ----- Reads ---------------------------------------------------------

    public async Task<LinodeResult<LinodeInstance>> GetInstanceAsync(long id, CancellationToken ct)
    {
        // A single GET; the wire DTO is mapped to the domain type only when the send has no
        // Failure.
        LinodeCall call = LinodeCall.Get(LinodeOperations.GetInstance, LinodePaths.Instance(id));

        LinodeResult<LinodeInstanceWire> result = await _sender.SendAsync<LinodeInstanceWire>(call, ct);
        return result.Failure is { } failure
            ? LinodeResult<LinodeInstance>.Fail(failure)
            : LinodeResult<LinodeInstance>.Accept(LinodeWireMapper.ToInstance(result.Value!));
    }

    public async Task<LinodeResult<LinodeMetrics>> GetMetricsAsync(long id, CancellationToken ct)
    {
        // Stats and transfer are read one after the other; a stats failure returns at once and the
        // transfer call is never sent.
        LinodeCall callStats = LinodeCall.Get(LinodeOperations.GetStats, LinodePaths.InstanceAction(id, LinodePaths.Stats));
        LinodeResult<LinodeStatsWire> stats = await _sender.SendAsync<LinodeStatsWire>(callStats, ct);
        if (stats.Failure is { } failure)
        {
            return LinodeResult<LinodeMetrics>.Fail(failure);
        }

        LinodeCall callTransfer = LinodeCall.Get(LinodeOperations.GetTransfer, LinodePaths.InstanceAction(id, LinodePaths.Transfer));
        LinodeResult<LinodeTransferWire> transfer = await _sender.SendAsync<LinodeTransferWire>(callTransfer, ct);
        // Both payloads are needed by ToMetrics, so a transfer failure also fails the whole
        // result.
        return transfer.Failure is { } transferFailure
            ? LinodeResult<LinodeMetrics>.Fail(transferFailure)
            : LinodeResult<LinodeMetrics>.Accept(LinodeWireMapper.ToMetrics(stats.Value!, transfer.Value!));
    }

    public async Task<LinodeResult<IReadOnlyList<LinodeInstance>>> FindInstancesByLabelAsync(
        string label,
        CancellationToken ct)
    {
        // The label filter is sent with every page request, so the service narrows the list before
        // it is paged.
        LinodeLabelFilterWire filter = new(label);
        LinodeResult<IReadOnlyList<LinodeInstance>> read = await ReadAllAsync<LinodeInstanceWire, LinodeInstance>(
            query => LinodeCall.Get(LinodeOperations.FindInstances, LinodePaths.Instances, query, filter),
            LinodeWireMapper.ToInstance,
            ct);

        // The filtered rows are checked again locally with ordinal string equality, so only exact
        // label matches are returned.
        return read.Failure is { } failure
            ? LinodeResult<IReadOnlyList<LinodeInstance>>.Fail(failure)
            : LinodeResult<IReadOnlyList<LinodeInstance>>.Accept(
                read.Value!.Where(instance => instance.Label == label).ToList());
    }

    public async Task<LinodeResult<LinodePage<LinodeInstance>>> ListInstancesAsync(string? cursor, CancellationToken ct)
    {
        // Reads one page only; the caller passes the returned cursor back to get the next one,
        // with null meaning the first page.
        LinodeCall call = LinodeCall.Get(LinodeOperations.ListInstances, LinodePaths.Instances, PageQuery(cursor));
        LinodeResult<LinodePageWire<LinodeInstanceWire>> result = await _sender.SendAsync<LinodePageWire<LinodeInstanceWire>>(call, ct);
        return result.Failure is { } failure
            ? LinodeResult<LinodePage<LinodeInstance>>.Fail(failure)
            : LinodeResult<LinodePage<LinodeInstance>>.Accept(
                LinodeWireMapper.ToPage<LinodeInstanceWire, LinodeInstance>(result.Value!, LinodeWireMapper.ToInstance));
    }

    public async Task<LinodeResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(
        string region,
        CancellationToken ct)
    {
        // Stock is read first so a region with nothing available returns an empty list without
        // reading the plan catalog.
        LinodeResult<HashSet<string>> stock = await StockAsync(region, ct);
        if (stock.Failure is { } failure)
        {
            return LinodeResult<IReadOnlyList<VirtualServerPlan>>.Fail(failure);
        }

        if (stock.Value!.Count == 0)
        {
            return LinodeResult<IReadOnlyList<VirtualServerPlan>>.Accept(Array.Empty<VirtualServerPlan>());
        }

        LinodeResult<IReadOnlyList<LinodeTypeWire>> types = await ReadPlansAsync(ct);
        // Only plans whose type appears in this region's stock set survive InStock.
        return types.Failure is { } plansFailure
            ? LinodeResult<IReadOnlyList<VirtualServerPlan>>.Fail(plansFailure)
            : LinodeResult<IReadOnlyList<VirtualServerPlan>>.Accept(InStock(types.Value!, stock.Value!));
    }

    public async Task<LinodeResult<IReadOnlyList<VirtualServerLocation>>> ListLocationsAsync(CancellationToken ct)
    {
        // The full region list is read across all pages before any stock is checked.
        LinodeResult<IReadOnlyList<VirtualServerLocation>> regions = await ReadAllAsync<LinodeRegionWire, VirtualServerLocation>(
            query => LinodeCall.Get(LinodeOperations.ListRegions, LinodePaths.Regions, query),
            LinodeWireMapper.ToLocation,
            ct);
        if (regions.Failure is { } failure)
        {
            return LinodeResult<IReadOnlyList<VirtualServerLocation>>.Fail(failure);
        }

        // Collapse duplicate rows BEFORE fetching stock rather than discarding them after.
        List<VirtualServerLocation> unique = regions.Value!.DistinctBy(location => location.Id).ToList();
        if (unique.Count == 0)
        {
            return LinodeResult<IReadOnlyList<VirtualServerLocation>>.Accept(Array.Empty<VirtualServerLocation>());
        }

        // The plan catalog is read once and reused for every region, rather than once per region.
        LinodeResult<IReadOnlyList<LinodeTypeWire>> plans = await ReadPlansAsync(ct);
        if (plans.Failure is { } plansFailure)
        {
            return LinodeResult<IReadOnlyList<VirtualServerLocation>>.Fail(plansFailure);
        }

        List<VirtualServerLocation> locations = new(unique.Count);
        // Availability is read one region at a time; for five regions, of which one row is a
        // duplicate, that is four stock calls. The first stock failure aborts the whole list and
        // discards locations already built.
        foreach (VirtualServerLocation location in unique)
        {
            LinodeResult<HashSet<string>> stock = await StockAsync(location.Id, ct);
            if (stock.Failure is { } stockFailure)
            {
                return LinodeResult<IReadOnlyList<VirtualServerLocation>>.Fail(stockFailure);
            }

            List<string> available = InStock(plans.Value!, stock.Value!).Select(plan => plan.Name).ToList();
            // The record copy keeps every other field of the region and replaces only its plan
            // names.
            locations.Add(location with { AvailablePlans = available });
        }
        return LinodeResult<IReadOnlyList<VirtualServerLocation>>.Accept(locations);
    }

    private Task<LinodeResult<IReadOnlyList<LinodeTypeWire>>> ReadPlansAsync(CancellationToken ct)
    {
        // The identity map keeps raw type DTOs so InStock can combine them with each region's
        // stock set.
        return ReadAllAsync<LinodeTypeWire, LinodeTypeWire>(
            query => LinodeCall.Get(LinodeOperations.ListPlans, LinodePaths.Types, query),
            wire => wire,
            ct);
    }

    private async Task<LinodeResult<HashSet<string>>> StockAsync(string region, CancellationToken ct)
    {
        LinodeCall call = LinodeCall.Get(LinodeOperations.ListAvailability, LinodePaths.RegionAvailability(region));
        LinodeResult<List<LinodeAvailabilityWire>> result = await _sender.SendAsync<List<LinodeAvailabilityWire>>(call, ct);
        // Only NotFound is turned into success; any other failure still fails the call.
        if (result.Failure == LinodeFailure.NotFound)
        {
            // Linode 404s this region's availability list when none of it is in stock.
            return LinodeResult<HashSet<string>>.Accept(new HashSet<string>());
        }

        return result.Failure is { } failure
            ? LinodeResult<HashSet<string>>.Fail(failure)
            : LinodeResult<HashSet<string>>.Accept(LinodeWireMapper.ToStock(result.Value!, region));
    }

    private static List<VirtualServerPlan> InStock(
        IReadOnlyList<LinodeTypeWire> plans,
        ISet<string> inStock)
    {
        // ToPlan can yield null for a type; OfType drops those rows, and DistinctBy keeps the
        // first plan for each name.
        return plans
            .Select(wire => LinodeWireMapper.ToPlan(wire, inStock))
            .OfType<VirtualServerPlan>()
            .DistinctBy(plan => plan.Name)
            .ToList();
    }

    public async Task<LinodeResult<VirtualServerPlan>> FindPlanAsync(
        string region,
        string planId,
        CancellationToken ct)
    {
        // Rebuilds the whole in-stock plan list for the region, so a plan that exists but is out
        // of stock there comes back as NotFound.
        LinodeResult<IReadOnlyList<VirtualServerPlan>> plans = await ListPlansAsync(region, ct);
        return PickOne(plans, plan => plan.Name == planId);
    }

    public async Task<LinodeResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct)
    {
        LinodeResult<IReadOnlyList<VirtualServerImage>> images = await ReadAllAsync<LinodeImageWire, VirtualServerImage>(
            query => LinodeCall.Get(LinodeOperations.ListImages, LinodePaths.Images, query),
            LinodeWireMapper.ToImage,
            ct);

        // Duplicate image ids are collapsed, keeping the first one read.
        return images.Failure is { } failure
            ? LinodeResult<IReadOnlyList<VirtualServerImage>>.Fail(failure)
            : LinodeResult<IReadOnlyList<VirtualServerImage>>.Accept(
                images.Value!.DistinctBy(image => image.Id).ToList());
    }

    public async Task<LinodeResult<VirtualServerImage>> FindImageAsync(string imageId, CancellationToken ct)
    {
        // The full catalog is read for each lookup; no result is cached between calls.
        LinodeResult<IReadOnlyList<VirtualServerImage>> catalog = await ListImagesAsync(ct);
        return PickOne(catalog, image => image.Id == imageId);
    }

    /// <summary>
    /// A failure in the list passes through unchanged; a list with no match becomes NotFound, and
    /// with several matches the first one wins.
    /// </summary>
    private static LinodeResult<T> PickOne<T>(
        LinodeResult<IReadOnlyList<T>> list,
        Func<T, bool> match) where T : class
    {
        if (list.Failure is { } failure)
        {
            return LinodeResult<T>.Fail(failure);
        }

        T? found = list.Value!.FirstOrDefault(match);
        return found is not null ? LinodeResult<T>.Accept(found) : LinodeResult<T>.Fail(LinodeFailure.NotFound);
    }

    private async Task<LinodeResult<IReadOnlyList<TItem>>> ReadAllAsync<TWire, TItem>(
        Func<IReadOnlyList<KeyValuePair<string, string>>, LinodeCall> describe,
        Func<TWire, TItem> map,
        CancellationToken ct)
        where TWire : class
        where TItem : class
    {
        // Items from every page accumulate here, in the order the pages arrive.
        List<TItem> items = new();
        string? cursor = null;

        while (true)
        {
            // The first pass uses a null cursor, which PageQuery turns into the first page
            // request.
            LinodeCall call = describe(PageQuery(cursor));
            LinodeResult<LinodePageWire<TWire>> result = await _sender.SendAsync<LinodePageWire<TWire>>(call, ct);
            if (result.Failure is { } failure)
            {
                // A failure on any page drops items already read and fails the whole read.
                return LinodeResult<IReadOnlyList<TItem>>.Fail(failure);
            }

            LinodePage<TItem> page = LinodeWireMapper.ToPage(result.Value!, map);
            items.AddRange(page.Items);

            string? next = page.NextCursor;
            if (next is null)
            {
                return LinodeResult<IReadOnlyList<TItem>>.Accept(items);
            }

            // A next cursor that LinodePaging rejects throws instead of looping, so a malformed or
            // endless page chain cannot spin forever.
            if (!LinodePaging.IsValidCursor(next))
            {
                throw new Domain.Exceptions.LinodeApiException(
                    Domain.Enums.LinodeApiFailureKind.Unexpected,
                    call.Operation,
                    "the list does not end");
            }

            cursor = next;
        }
    }

    /// <summary>
    /// Builds exactly two query pairs, page and page size, with numbers written in invariant
    /// culture so the query text does not depend on the machine's locale.
    /// </summary>
    private static List<KeyValuePair<string, string>> PageQuery(string? cursor)
    {
        // The page number comes from LinodePaging.TryReadPage; its bool result is not checked.
        LinodePaging.TryReadPage(cursor, out int page);
        List<KeyValuePair<string, string>> query = new(capacity: 2);
        query.Add(Pair(LinodeQuery.Page, page.ToString(CultureInfo.InvariantCulture)));
        query.Add(Pair(LinodeQuery.PageSize, LinodePaging.PageSize.ToString(CultureInfo.InvariantCulture)));
        return query;
    }

    private static KeyValuePair<string, string> Pair(string name, string value)
    {
        return new KeyValuePair<string, string>(name, value);
    }

    // ----- Writes and changes --------------------------------------------

    public async Task<LinodeResult<LinodeInstance>> CreateInstanceAsync(LinodeNewInstance instance, CancellationToken ct)
    {
        // The service id is always written as a tag on the new instance, and a missing SSH key is
        // sent as null rather than as an empty array.
        LinodeCreateInstanceWire wire = new(
            instance.Region,
            instance.PlanId,
            instance.Label,
            instance.ImageId,
            instance.RootPassword.Value,
            AuthorizedKeys: instance.SshPublicKey is { } key ? new[] { key } : null,
            Tags: new[] { LinodeTags.ForService(instance.ServiceId) },
            BackupsEnabled: instance.Options.BackupsEnabled,
            Booted: instance.Options.Booted);

        LinodeCall call = LinodeCall.Post(LinodeOperations.CreateInstance, LinodePaths.Instances, wire);

        // On a failed create nothing is polled, since no instance id exists to wait on.
        LinodeResult<LinodeInstanceWire> result = await _sender.SendAsync<LinodeInstanceWire>(call, ct);
        if (result.Failure is { } failure)
        {
            return LinodeResult<LinodeInstance>.Fail(failure);
        }

        LinodeInstance created = LinodeWireMapper.ToInstance(result.Value!);
        // The returned instance is the one read back after the wait, not the create response, so
        // it reflects the state that was reached.
        return LinodeResult<LinodeInstance>.Accept(await _waiter.WaitForAsync(
            created.Id,
            LinodeOperations.CreateInstance,
            current => instance.Options.Booted ? current.IsRunning : current.IsPoweredOff,
            LinodePolling.CreateWait,
            ct));
    }

    public Task<LinodeResult> BootAsync(long id, CancellationToken ct)
    {
        LinodeCall call = LinodeCall.Post(LinodeOperations.Boot, LinodePaths.InstanceAction(id, LinodePaths.Boot));
        // Sends the boot request, then polls until the instance reports running.
        return RunAsync(call, id, instance => instance.IsRunning, ct);
    }

    public Task<LinodeResult> ShutdownAsync(long id, CancellationToken ct)
    {
        LinodeCall call = LinodeCall.Post(LinodeOperations.Shutdown, LinodePaths.InstanceAction(id, LinodePaths.Shutdown));
        // Sends the shutdown request, then polls until the instance reports powered off.
        return RunAsync(call, id, instance => instance.IsPoweredOff, ct);
    }

    public Task<LinodeResult> RebootAsync(long id, CancellationToken ct)
    {
        LinodeCall call = LinodeCall.Post(LinodeOperations.Reboot, LinodePaths.InstanceAction(id, LinodePaths.Reboot));
        // Returns as soon as the request is accepted; no polling follows, unlike boot and
        // shutdown.
        return _sender.SendAsync(call, ct);
    }

    public async Task<LinodeResult> DeleteInstanceAsync(long id, CancellationToken ct)
    {
        LinodeCall call = LinodeCall.Delete(LinodeOperations.DeleteInstance, LinodePaths.Instance(id));

        LinodeResult sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        // Polls until the instance can no longer be read; the value returned is still the delete
        // send's result.
        await _waiter.WaitUntilGoneAsync(id, LinodeOperations.DeleteInstance, LinodePolling.ChangeWait, ct);
        return sent;
    }

    public async Task<LinodeResult<LinodeInstance>> ResizeAsync(
        long id,
        string planId,
        bool ranBefore,
        CancellationToken ct)
    {
        LinodeResizeWire wire = new(planId, AllowAutoDiskResize: GrowDisks);
        LinodeCall call = LinodeCall.Post(LinodeOperations.Resize, LinodePaths.InstanceAction(id, LinodePaths.Resize), wire);

        // The resize response body is not read; the resulting state comes from the wait below.
        LinodeResult sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is { } failure)
        {
            return LinodeResult<LinodeInstance>.Fail(failure);
        }

        // The first predicate matches once the instance has left its settled state, the second
        // once it is settled on the new plan. When ranBefore is true it must also be running
        // again, so a server that was on before the resize ends up running.
        LinodeInstance settled = await _waiter.WaitForAsync(
            id,
            call.Operation,
            instance => !instance.IsSettled,
            instance => instance.PlanId == planId && instance.IsSettled && (!ranBefore || instance.IsRunning),
            LinodePolling.ChangeWait,
            ct);
        return LinodeResult<LinodeInstance>.Accept(settled);
    }

    public async Task<LinodeResult<LinodeInstance>> RebuildAsync(
        long id,
        string imageId,
        LinodeRootPassword password,
        string? sshPublicKey,
        CancellationToken ct)
    {
        // A null SSH key is sent as null; a given key is wrapped as a one-element array.
        LinodeRebuildWire wire = new(
            imageId,
            password.Value,
            sshPublicKey is null ? null : new[] { sshPublicKey },
            Booted: BootAfterwards);

        // Carries a bad-request meaning that pairs PasswordRejected with the root password field
        // name.
        LinodeCall call = LinodeCall.Post(LinodeOperations.Rebuild, LinodePaths.InstanceAction(id, LinodePaths.Rebuild), wire, new LinodeBadRequestMeaning(LinodeFailure.PasswordRejected, LinodeRootPassword.FieldName));

        LinodeResult sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is { } failure)
        {
            return LinodeResult<LinodeInstance>.Fail(failure);
        }

        // The first predicate matches once the instance stops running, so a read taken before the
        // rebuild begins does not count as done; it is then polled until running again.
        LinodeInstance settled = await _waiter.WaitForAsync(
            id,
            call.Operation,
            instance => !instance.IsRunning,
            instance => instance.IsRunning,
            LinodePolling.ChangeWait,
            ct);
        return LinodeResult<LinodeInstance>.Accept(settled);
    }

    public Task<LinodeResult> ResetRootPasswordAsync(long id, LinodeRootPassword password, CancellationToken ct)
    {
        // The same password bad-request meaning as RebuildAsync is attached here; the call returns
        // after the send, with no polling.
        LinodeCall call = LinodeCall.Post(
            LinodeOperations.ResetPassword,
            LinodePaths.InstanceAction(id, LinodePaths.Password),
            new LinodeRootPasswordWire(password.Value),
            new LinodeBadRequestMeaning(LinodeFailure.PasswordRejected, LinodeRootPassword.FieldName));
        return _sender.SendAsync(call, ct);
    }

    /// <summary>
    /// Shared by boot and shutdown: the wait runs only after a successful send, and on success the
    /// send's result is returned whatever the polled instance was.
    /// </summary>
    private async Task<LinodeResult> RunAsync(
        LinodeCall call,
        long id,
        Func<LinodeInstance, bool> reached,
        CancellationToken ct)
    {
        LinodeResult sent = await _sender.SendAsync(call, ct);
        if (sent.Failure is not null)
        {
            return sent;
        }

        await _waiter.WaitForAsync(id, call.Operation, reached, LinodePolling.ChangeWait, ct);
        return sent;
    }
}
