namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>One answer page, the cursor that continues it and its total size.</summary>
/// <typeparam name="T">The row type.</typeparam>
/// <param name="Items">The rows of this answer page.</param>
/// <param name="NextCursor">The cursor that continues the collection, or <c>null</c> when it ended.</param>
/// <param name="Total">The size reported with the page, otherwise <c>null</c>.</param>
public sealed record LinodePage<T>(IReadOnlyList<T> Items, string? NextCursor, int? Total);
