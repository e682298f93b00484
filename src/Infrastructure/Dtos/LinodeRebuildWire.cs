using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

/// <summary>
/// Request body for <c>POST /v4/linode/instances/{id}/rebuild</c>. Surfaces
/// the source <c>image</c>, the new root password, optional SSH keys, and
/// the <c>booted</c> flag (whether to boot the rebuilt Linode immediately).
/// </summary>
/// <remarks>
/// <see cref="RootPass"/> is a secret. The <see cref="PrintMembers"/>
/// override masks it as <c>***</c> so <c>ToString()</c> never leaks the
/// password.
/// </remarks>
internal sealed record LinodeRebuildWire(
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("root_pass")] string RootPass,
    [property: JsonPropertyName("authorized_keys"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? AuthorizedKeys,
    [property: JsonPropertyName("booted")] bool Booted)
{
    /// <summary>
    /// Replaces the generated member list, so a property added to the record will not appear in
    /// ToString unless it is appended here.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // A fixed mask also hides the password's length.
        builder.Append("Image = ").Append(Image).Append(", RootPass = ").Append("***");
        // Returning true makes ToString add the closing space, e.g. "LinodeRebuildWire { Image =
        // x, RootPass = *** }".
        return true;
    }
}
