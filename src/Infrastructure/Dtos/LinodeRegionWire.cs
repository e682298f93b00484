using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shapes for the Linode Regions endpoint. A region is the datacenter an instance runs
// in; its capabilities list the product types it supports.
// Members use init-only setters so a deserializer populates them; JsonPropertyName pins each wire key.

/// <summary>A region the Linode provisioning service offers, as returned by the Regions endpoint.</summary>
internal sealed record LinodeRegionWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("capabilities")] List<string>? Capabilities,
    [property: JsonPropertyName("status")] string? Status);
