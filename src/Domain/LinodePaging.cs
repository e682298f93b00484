using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// How collections addressed with <c>page</c> are read and bounded.
/// </summary>
public static class LinodePaging
{
    /// <summary>The page size asked for.</summary>
    public const int PageSize = 100;

    /// <summary>The first page of a collection with page addressing.</summary>
    public const int FirstPage = 1;

    /// <summary>
    /// The largest page the client walks to. A reported page count above it is refused
    /// rather than followed without bound.
    /// </summary>
    public const int MaxPages = 200;

    /// <summary>A present cursor naming a positive page that fits the bound.</summary>
    public static bool IsValidCursor(string? cursor) =>
        cursor is not null && TryReadPage(cursor, out _);

    /// <summary>Reads a page number, where an absent cursor is the first page.</summary>
    public static bool TryReadPage(string? cursor, out int page)
    {
        // A missing cursor leaves the page at 1. A parse that fails sets it to 0, and the method
        // returns false, so callers must check the result rather than the page.
        page = FirstPage;

        // Only this method treats an absent cursor as the first page. IsValidCursor refuses null
        // before it gets here.
        if (cursor is null)
        {
            return true;
        }

        // Read in canonical form only, so the number that comes back is the page that was
        // sent. A form that parses to a different number is refused.
        return int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out page)
               && page is >= FirstPage and <= MaxPages
               && string.Equals(cursor, Format(page), StringComparison.Ordinal);
    }

    /// <summary>The cursor of the page after this one, or <c>null</c> when it was the last.</summary>
    public static string? NextCursor(int page, int pages) =>
        page < pages ? Format(page + 1) : null;

    /// <summary>
    /// This is the single canonical form that TryReadPage compares against. "007" parses to 7 but
    /// is refused, because Format(7) is "7".
    /// </summary>
    private static string Format(int page) => page.ToString(CultureInfo.InvariantCulture);
}
