using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

// Typed wire shape for the Linode "Reset root password" action. Linode authenticates with the
// bearer token alone, so the body is just the new root password. Members use init-only setters
// and JsonPropertyName pins the wire key.

/// <summary>The body of the Linode instance-reset-password action.</summary>
internal sealed record LinodeRootPasswordWire(
    [property: JsonPropertyName("root_pass")] string RootPass)
{
    /// <summary>
    /// Replaces the record's generated member listing, so ToString and anything that logs it show
    /// *** instead of the password.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Redact
        builder.Append("RootPass = ").Append("***");
        return true;
    }
}
