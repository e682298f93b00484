namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The root password handed to Linode when an instance is created. Its text form is
/// redacted so the value does not end up in logs.
/// </summary>
/// <param name="Value">The password as entered by the administrator.</param>
public sealed record LinodeRootPassword(string Value)
{
    /// <summary>The shortest password Linode accepts.</summary>
    public const int MinLength = 7;

    /// <summary>The longest password Linode accepts.</summary>
    public const int MaxLength = 128;

    /// <summary>The wire name of the field.</summary>
    public const string FieldName = "root_pass";

    /// <summary>
    /// Whether the value is inside Linode's length limits. Strength beyond length is
    /// Linode's judgement.
    /// </summary>
    public bool IsWithinLimits => Value.Length is >= MinLength and <= MaxLength;

    /// <summary>
    /// A record's ToString writes its members through PrintMembers. Defining it here replaces the
    /// default, so the password text never appears in that output.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Value = ").Append("***");
        // Returning true tells ToString that members were written, giving "LinodeRootPassword {
        // Value = *** }".
        return true;
    }
}
