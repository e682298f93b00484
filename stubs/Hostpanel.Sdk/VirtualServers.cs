// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins.VirtualServers), which can't be had here.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>A plan a virtual server can be made from; sizes in bytes.</summary>
public sealed record VirtualServerPlan(string Name, int? Cpu, long? Ram, long? DiskBytes);

/// <summary>An operating-system image a virtual server can be installed from.</summary>
public sealed record VirtualServerImage(string Id, string Name);

/// <summary>A location virtual servers can be placed in, with the plans on offer there.</summary>
public sealed record VirtualServerLocation(string Id, string Name, string? Country)
{
    public IReadOnlyList<string> AvailablePlans { get; init; } = [];
}

/// <summary>A virtual server that was made.</summary>
public sealed record VirtualServerInstance(string ProvisioningRef, string? Ipv4Address, string? Ipv6Address, string? RootPassword);

/// <summary>A root password the provider set, where it hands one back.</summary>
public sealed record VirtualServerRootPassword(string? Password);

/// <summary>A console session on a virtual server.</summary>
public sealed record VirtualServerConsole;

/// <summary>What a virtual server uses, as the panel shows it; sizes in bytes.</summary>
public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long? DiskUsedBytes,
    long? DiskTotalBytes,
    long? BandwidthUsedBytes,
    long? BandwidthTotalBytes,
    DateTimeOffset ObservedAt);

/// <summary>What the panel hands the creation of a virtual server.</summary>
public sealed record VirtualServerCreateContext(
    PanelService Service,
    string Name,
    VirtualServerPlan Plan,
    string ImageId,
    string RootPassword,
    string? SshPublicKey,
    IReadOnlyDictionary<string, string>? ProductOptions);

/// <summary>What the panel hands the rebuild of a virtual server.</summary>
public sealed record VirtualServerRebuildContext(
    PanelService Service,
    string ImageId,
    string RootPassword,
    string? SshPublicKey);
