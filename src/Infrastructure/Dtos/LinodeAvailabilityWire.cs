using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// One what is placeable where, as the availability endpoint returns in its data list.
/// </summary>
internal sealed record LinodeAvailabilityWire(
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("available")] bool? Available);
