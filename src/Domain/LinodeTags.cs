using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// How an instance names the service it belongs to, and how the client reads ownership.
/// </summary>
public static class LinodeTags
{
    /// <summary>
    /// The prefix every tag of this plugin begins with. The account is shared with the
    /// operator, so the prefix marks the tags that belong to the panel.
    /// </summary>
    public const string ServicePrefix = "hostpanel-service-";

    /// <summary>The tag that ties an instance to the service with the given id.</summary>
    public static string ForService(int serviceId) =>
        ServicePrefix + serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether an instance carries the tag of the given service.</summary>
    public static bool IsOwnedBy(IReadOnlyList<string> tags, int serviceId) =>
        tags.Contains(ForService(serviceId), StringComparer.Ordinal);
}
