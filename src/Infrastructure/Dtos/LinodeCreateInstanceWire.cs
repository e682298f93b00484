using System.Text;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// The fields Linode expects when an instance is created.
/// The password and the key are sent by name and never put on a log line.
/// </summary>
internal sealed record LinodeCreateInstanceWire(
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("root_pass")] string RootPass,
    [property: JsonPropertyName("authorized_keys"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? AuthorizedKeys,
    [property: JsonPropertyName("tags")] IReadOnlyList<string> Tags,
    [property: JsonPropertyName("backups_enabled")] bool BackupsEnabled,
    [property: JsonPropertyName("booted")] bool Booted)
{
    /// <summary>
    /// Replaces the members the record prints in ToString. Only the label and a masked password
    /// appear, so the keys, image, region and tags never reach a log through it.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // The mask is printed whatever the password holds, even when it is empty.
        builder.Append("Label = ").Append(Label).Append(", RootPass = ").Append("***");
        return true;
    }
}
