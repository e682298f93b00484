/*
 * Holds one Linode image as read from JSON, with its snake_case keys bound through
 * JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// Keys absent from the JSON leave their property null.
/// </summary>
internal sealed record LinodeImageWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("is_public")] bool? IsPublic,
    [property: JsonPropertyName("deprecated")] bool? Deprecated,
    [property: JsonPropertyName("status")] string? Status);
