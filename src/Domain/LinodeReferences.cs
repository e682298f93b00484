using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// How the platform's provisioning reference names a Linode instance.
/// </summary>
public static class LinodeReferences
{
    /// <summary>
    /// Reads an instance id the way Linode names one: the positive number that gave the
    /// service its reference. The canonical form keeps one number and one reference
    /// together, so a reference that does not name the id it was built from is refused
    /// as an unknown instance.
    /// </summary>
    public static bool TryParse(string? reference, out long id) =>
        long.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out id)
        && id > 0
        && string.Equals(reference, Format(id), StringComparison.Ordinal);

    /// <summary>The reference for an instance id.</summary>
    public static string Format(long id) => id.ToString(CultureInfo.InvariantCulture);
}
