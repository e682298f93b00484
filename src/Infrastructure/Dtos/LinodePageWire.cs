/*
 * Generic envelope for a paged Linode list response, where data carries the items and page, pages
 * and results are the paging counters.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

internal sealed record LinodePageWire<TItem>(
    [property: JsonPropertyName("data")] List<TItem>? Data,
    [property: JsonPropertyName("page")] int? Page,
    [property: JsonPropertyName("pages")] int? Pages,
    [property: JsonPropertyName("results")] int? Results);
