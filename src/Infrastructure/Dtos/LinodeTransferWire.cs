using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shape for the Linode "Transfer Quota" endpoint. The used bytes drive the product's
// transfer usage. Members use init-only setters so a deserializer populates them;
// JsonPropertyName pins each wire key.

/// <summary>The Linode data transfer usage of an instance.</summary>
internal sealed record LinodeTransferWire(
    [property: JsonPropertyName("used")] long? Used);
