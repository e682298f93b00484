using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shapes for the Linode "Instance Type" (plan) endpoint and an instance's specs.
// Members use init-only setters so a deserializer populates them; JsonPropertyName pins each
// wire key.

/// <summary>A Linode plan (instance type) with its hardware specification.</summary>
internal sealed record LinodeTypeWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("vcpus")] int? Vcpus,
    [property: JsonPropertyName("memory")] long? Memory,
    [property: JsonPropertyName("disk")] long? Disk);

/// <summary>The "specs" of a Linode instance: disk, memory, transfer allowance and CPUs.</summary>
internal sealed record LinodeSpecsWire(
    [property: JsonPropertyName("disk")] long? Disk,
    [property: JsonPropertyName("memory")] long? Memory,
    [property: JsonPropertyName("transfer")] long? Transfer,
    [property: JsonPropertyName("vcpus")] int? Vcpus);
