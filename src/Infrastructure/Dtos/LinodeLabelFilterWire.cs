using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// Filter wire payload matching Linode instances by <c>label</c>. The
/// Linode REST API consumes the filter as a stringified JSON object.
/// </summary>
internal sealed record LinodeLabelFilterWire(
    [property: JsonPropertyName("label")] string Label);
