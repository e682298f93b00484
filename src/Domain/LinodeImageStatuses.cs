namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The account's catalogue lists everything it has ever known about. A candidate
/// is one a plan can be built from now; another entry may name a lifecycle that
/// has since ended, so presence in the catalogue is never enough on its own.
/// </summary>
public static class LinodeImageStatuses
{
    public const string Available = "available";

    /// <summary>
    /// Ordinal match: only the exact lowercase "available" is installable.
    /// </summary>
    public static bool IsInstallable(string status)
        => status == Available;
}
