using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

/// <summary>
/// Turns the wire shapes into the domain values the rest of the plugin works with, once, here.
/// A block without its named subblocks is the block that is missing, and raises at once, so
/// no instance without an identifier or a plan travels on a domain value.
/// The catalogue reduces to what a customer can be handed, so an entry without an identifier,
/// one out of stock, or one a customer cannot pick is left out.
/// </summary>
internal static class LinodeWireMapper
{
    /// <summary>Maps a Linode instance.</summary>
    public static LinodeInstance ToInstance(LinodeInstanceWire wire)
    {
        // A null answer fails this pattern too, so it raises the same way. The id must be positive
        // and the plan non-empty.
        if (wire is not { Id: { } id and > 0, Type.Length: > 0 })
        {
            throw new LinodeApiException(LinodeApiFailureKind.Unexpected, "the answer holds an instance without an id or a plan");
        }

        return new LinodeInstance(
            Id: id,
            Label: wire.Label ?? string.Empty,
            Status: LinodeInstanceStatuses.Parse(wire.Status),
            PlanId: wire.Type,
            Region: wire.Region ?? string.Empty,
            Tags: wire.Tags ?? [],
            Ipv4Address: LinodeAddresses.Ipv4From(wire.Ipv4),
            Ipv6Address: LinodeAddresses.Ipv6From(wire.Ipv6),
            MemoryBytes: LinodeSizes.FromMegabytes(wire.Specs?.Memory),
            DiskBytes: LinodeSizes.FromMegabytes(wire.Specs?.Disk),
            BandwidthBytes: LinodeSizes.FromGigabytes(wire.Specs?.Transfer),
            Vcpus: wire.Specs?.Vcpus);
    }

    /// <summary>Reads the series and the quota out as domain metrics.</summary>
    public static LinodeMetrics ToMetrics(LinodeStatsWire stats, LinodeTransferWire transfer)
    {
        // Each series is a run of two numbers, the second of which is the value.
        var cpu = stats.Data?.Cpu?.LastOrDefault(sample => sample is { Count: 2 });
        // A negative count is dropped rather than shown as usage.
        long? transferUsed = transfer.Used is >= 0 ? transfer.Used : null;
        // Holds the second number of the last two-number sample, and nothing when no sample has
        // exactly two.
        return new LinodeMetrics(CpuSample: cpu?[1], TransferUsedBytes: transferUsed);
    }

    /// <summary>Maps one plan, or nothing for one carrying no identifier or out of stock in this region.</summary>
    public static VirtualServerPlan? ToPlan(LinodeTypeWire wire, ISet<string> inStock)
    {
        // The set's own comparer decides the match. Sets from ToStock compare ordinally, so the
        // case must match.
        if (string.IsNullOrEmpty(wire.Id) || !inStock.Contains(wire.Id))
        {
            return null;
        }

        return new VirtualServerPlan(
            Name: wire.Id,
            Cpu: wire.Vcpus,
            Ram: LinodeSizes.FromMegabytes(wire.Memory),
            DiskBytes: LinodeSizes.FromMegabytes(wire.Disk));
    }

    /// <summary>Maps one image, or nothing for one a customer cannot pick.</summary>
    public static VirtualServerImage? ToImage(LinodeImageWire wire)
    {
        // A missing public flag counts as not public, but a missing deprecated flag counts as not
        // deprecated.
        if (string.IsNullOrEmpty(wire.Id)
            || string.IsNullOrWhiteSpace(wire.Label)
            || wire.IsPublic != true
            || wire.Deprecated == true
            || !LinodeImageStatuses.IsInstallable(wire.Status))
        {
            return null;
        }

        return new VirtualServerImage(Id: wire.Id, Name: wire.Label);
    }

    /// <summary>Maps one location, or nothing for one the plan does not serve.</summary>
    public static VirtualServerLocation? ToLocation(LinodeRegionWire wire)
    {
        // The status must be exactly "ok", and "Linodes" must appear with this exact case. A
        // region listing no capabilities is dropped.
        if (wire.Id is not { } id || !LinodeRegions.IsValid(id) || string.IsNullOrWhiteSpace(wire.Label) || wire.Status != LinodeRegionFacts.StatusOk || wire.Capabilities?.Contains(LinodeRegionFacts.InstancesCapability, StringComparer.Ordinal) != true)
        {
            return null;
        }

        // A country is the two letters it is sent as, and an answer that is anything else is left without it.
        string? country = wire.Country is { Length: 2 } code && code.All(char.IsAsciiLetter)
            ? code.ToUpperInvariant()
            : null;
        // A country such as "us" arrives here as "US", while "USA" or "u1" leave it null.
        return new VirtualServerLocation(Id: id, Name: wire.Label, Country: country);
    }

    /// <summary>The plans this account may place into one region at this moment.</summary>
    public static HashSet<string> ToStock(List<LinodeAvailabilityWire> wire, string region)
    {
        // An entry with no availability flag counts as unavailable. Duplicate plans collapse to
        // one. An empty answer yields an empty set, which makes ToPlan drop every plan.
        return wire
            .Where(entry => entry is { Available: true, Region: not null, Plan: not null } && entry.Region == region)
            .Select(entry => entry.Plan)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Maps one listing page that holds its own cursor out of its block.</summary>
    public static LinodePage<TItem> ToPage<TWire, TItem>(LinodePageWire<TWire> wire, Func<TWire, TItem?> map)
        where TWire : class
        where TItem : class
    {
        // Without both numbers no next cursor can be worked out, so the page is refused rather
        // than guessed.
        if (wire.Page is not { } page || wire.Pages is not { } pages)
        {
            throw new LinodeApiException(LinodeApiFailureKind.Unexpected, "the answer holds a list without its paging");
        }

        var items = new List<TItem>();

        // An answer that holds a null entry is refused in its entirety rather than read part way.
        foreach (var entry in wire.Data ?? [])
        {
            if (entry is null)
            {
                throw new LinodeApiException(LinodeApiFailureKind.Unexpected, "the answer holds an empty list entry");
            }

            // Entries the map rejects are dropped. A page can then hold fewer items than it was
            // sent with, yet its cursor still comes from the page numbers, so paging goes on.
            if (map(entry) is { } item)
            {
                items.Add(item);
            }
        }

        return new LinodePage<TItem>(items, LinodePaging.NextCursor(page, pages), wire.Results);
    }
}
