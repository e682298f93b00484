using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// The answer Linode sends with a failure.
/// </summary>
internal sealed record LinodeErrorWire(
    [property: JsonPropertyName("errors")] List<LinodeErrorEntryWire> Errors);

/// <summary>
/// One entry inside that answer.
/// </summary>
internal sealed record LinodeErrorEntryWire(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("field")] string? Field);
