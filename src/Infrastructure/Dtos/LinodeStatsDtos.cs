using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shapes for the Linode Statistics endpoint (GET /v4/linode/instances/{id}/stats).
// The response is a JSON object with a "data" object whose "cpu" field is a series of points,
// each point a list of numbers.

/// <summary>
///     The "data" object of the instance statistics response, carrying the CPU series.
/// </summary>
internal sealed record LinodeStatsDataWire(
    [property: JsonPropertyName("cpu")] List<List<double?>>? Cpu);

/// <summary>
///     Top-level envelope for the Linode instance statistics response.
/// </summary>
internal sealed record LinodeStatsWire(
    [property: JsonPropertyName("data")] LinodeStatsDataWire? Data);
