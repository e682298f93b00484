using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shapes for the Linode "Instance Resize" action. Submitting a larger plan also enlarges
// the instance's main disk to fill it when allow_auto_disk_resize is set — without it Linode grows
// the plan but leaves the disk at its old capacity. Members use init-only setters and
// JsonPropertyName pins each wire key.

/// <summary>The body of the Linode instance-resize action.</summary>
internal sealed record LinodeResizeWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("allow_auto_disk_resize")] bool AllowAutoDiskResize);
