namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

/// <summary>
/// Linode's published facts about regions, named once so the code that reads them cannot
/// mistype them.
/// </summary>
internal static class LinodeRegionFacts
{
    /// <summary>The capability a region lists when it offers instances.</summary>
    public const string InstancesCapability = "Linodes";

    /// <summary>The only value that describes the region being around and usable.</summary>
    public const string StatusOk = "ok";
}
