namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
/// Linode list-endpoint pagination + filtering helpers.
/// Query-string keys + the X-Filter header that Linode treats specially.
/// </summary>
public static class LinodeQuery
{
    /// <summary>Linode pagination key — 1-based page number.</summary>
    public const string Page = "page";

    /// <summary>Linode pagination key — items per page.</summary>
    public const string PageSize = "page_size";

    /// <summary>
    /// Linode <c>X-Filter</c> HTTP header — a JSON literal applied to
    /// list responses (e.g. <c>{"status":"running"}</c>).
    /// </summary>
    public const string FilterHeader = "X-Filter";
}
