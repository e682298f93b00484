/*
 * Builds the request descriptions that LinodeSender turns into HTTP messages. The factories fix
 * the method, supply an empty query list wherever none applies, and serialize bodies and filters
 * to JSON text up front. Each call therefore reaches the sender holding only strings, and the
 * shared LinodeJson options are the only settings used.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

/// <summary>
/// One call to Linode's API, named and ready to go: the request to send, the name of the
/// operation it carries out, and — where the caller gives one — what a 400 answer means.
/// </summary>
internal sealed record LinodeCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    string? Body,
    string? Filter,
    LinodeBadRequestMeaning? BadRequest = null
)
{
    /// <summary>
    /// Without a filter or body, BadRequest stays null, so a 400 answer is classified with no
    /// meaning from the caller.
    /// </summary>
    public static LinodeCall Get(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> query
    ) => new(HttpMethod.Get, operation, path, query, null, null);

    public static LinodeCall Get(string operation, string path) =>
        Get(operation, path, Array.Empty<KeyValuePair<string, string>>());

    /// <summary>
    /// The filter is serialized here. BuildMessage sends it as the filter header, not in the query
    /// string.
    /// </summary>
    public static LinodeCall Get<TFilter>(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> query,
        TFilter filter
    )
        where TFilter : class =>
        new(HttpMethod.Get, operation, path, query, null, Serialize(filter));

    /// <summary>
    /// Body stays null, so BuildMessage attaches no content to this POST.
    /// </summary>
    public static LinodeCall Post(string operation, string path) =>
        new(
            HttpMethod.Post,
            operation,
            path,
            Array.Empty<KeyValuePair<string, string>>(),
            null,
            null
        );

    public static LinodeCall Post<TBody>(string operation, string path, TBody body)
        where TBody : class =>
        new(
            HttpMethod.Post,
            operation,
            path,
            Array.Empty<KeyValuePair<string, string>>(),
            Serialize(body),
            null
        );

    /// <summary>
    /// This is the only factory that sets BadRequest. The sender passes it to LinodeErrors.Classify
    /// to interpret a 400 answer.
    /// </summary>
    public static LinodeCall Post<TBody>(
        string operation,
        string path,
        TBody body,
        LinodeBadRequestMeaning badRequest
    )
        where TBody : class =>
        new(
            HttpMethod.Post,
            operation,
            path,
            Array.Empty<KeyValuePair<string, string>>(),
            Serialize(body),
            null,
            badRequest
        );

    public static LinodeCall Delete(string operation, string path) =>
        new(
            HttpMethod.Delete,
            operation,
            path,
            Array.Empty<KeyValuePair<string, string>>(),
            null,
            null
        );

    /// <summary>
    /// The class constraint keeps value types and primitives from being sent as a bare JSON body or
    /// filter.
    /// </summary>
    private static string Serialize<TWire>(TWire wire)
        where TWire : class => JsonSerializer.Serialize(wire, LinodeJson.Options);
}

internal static class LinodeJson
{
    /// <summary>
    /// Default options are shared by writing calls here and reading answers in the sender, so both
    /// directions use the same settings. System.Text.Json locks an options instance after its first
    /// use, so they must be configured before any call runs.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new();
}
