/*
 * Holds one Linode instance as read from JSON: specs nests a LinodeSpecsWire, ipv4 is a list of
 * strings and ipv6 a single string.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// Every member is nullable, so a key missing from the response deserializes to null instead of
/// failing.
/// </summary>
internal sealed record LinodeInstanceWire(
    [property: JsonPropertyName("id")] long? Id,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("tags")] List<string>? Tags,
    [property: JsonPropertyName("ipv4")] List<string>? Ipv4,
    [property: JsonPropertyName("ipv6")] string? Ipv6,
    [property: JsonPropertyName("specs")] LinodeSpecsWire? Specs);
