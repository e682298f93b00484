using Renrelia.Hostpanel.Plugins.Linode.Domain;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
/// The routes the Linode API serves, relative to its configured base address.
/// </summary>
/// <remarks>
/// The API is versioned in the path, and the version is pinned: an account whose
/// platform moves to another API release must not leave this plugin reading one
/// dialect while writing another. Moving to a new version is a deliberate change
/// here, never a consequence of the platform's default.
/// </remarks>
public static class LinodePaths
{
    public const string Version = "v4";

    public const string Instances = "linode/instances";

    public const string Types = "linode/types";

    /// <summary>
    /// Images and Regions sit at the root of the base address, not under the linode/ prefix that
    /// Instances and Types share.
    /// </summary>
    public const string Images = "images";

    public const string Regions = "regions";

    public const string Availability = "availability";

    public const string Boot = "boot";

    public const string Shutdown = "shutdown";

    public const string Reboot = "reboot";

    public const string Resize = "resize";

    public const string Rebuild = "rebuild";

    public const string Password = "password";

    public const string Stats = "stats";

    public const string Transfer = "transfer";

    public static string Instance(long id)
        => $"{Instances}/{LinodeReferences.Format(id)}";

    /// <summary>
    /// The action is meant to be one of the constants above, so InstanceAction(id, Boot) is
    /// Instance(id) followed by /boot.
    /// </summary>
    public static string InstanceAction(long id, string action)
        => $"{Instance(id)}/{action}";

    public static string RegionAvailability(string region)
        => $"{Regions}/{region}/{Availability}";
}
