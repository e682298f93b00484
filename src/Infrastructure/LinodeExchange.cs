/*
 * Carries a LinodeCall through one HTTP exchange. BuildMessage resolves the address and adds
 * authorization, Accept, the optional filter header and the JSON body. ExchangeAsync sends the
 * message under the configured deadline, rejects redirects, checks the final host and reads a body
 * capped in size. Classify then separates successes, refusals that LinodeErrors recognises
 * (returned as failures) and everything else (thrown). SDK transport faults are translated into
 * LinodeApiException, and the typed SendAsync deserializes the successful text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Linode.Domain;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Linode.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure;

/// <summary>An answer from Linode: its status and its text.</summary>
internal sealed record LinodeReply(System.Net.HttpStatusCode Status, string Text);

/// <summary>
/// Sends <see cref="LinodeCall" />s through the SDK's HTTP sender, authenticates them with the
/// configured key, and turns the answer into this plugin's words: <see cref="LinodeResult" />
/// for the operations the user's clicks can refuse, and a thrown
/// <see cref="LinodeApiException" /> when the trouble is in the platform's answer, not in what
/// the user asked for.
/// </summary>
internal sealed class LinodeSender
{
    private const string JsonMediaType = "application/json";

    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly LinodeEndpoint _endpoint;
    private readonly ILogger _logger;
    /// <summary>
    /// Supplies the deadline and the byte cap for both sending the request and reading the body.
    /// </summary>
    private readonly LinodeLimits _limits;

    public LinodeSender(
        HttpClient http,
        LinodeEndpoint endpoint,
        ILogger logger,
        LinodeLimits limits,
        TimeProvider time
    )
    {
        _client = http;
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
    }

    /// <summary>Sends a call that answers with nothing readable (rebooting, deleting...).</summary>
    public async Task<LinodeResult> SendAsync(LinodeCall call, CancellationToken ct)
    {
        // Any success body is ignored here, so an empty or non-JSON answer to a reboot or delete
        // still counts as accepted.
        return (await ExchangeAsync(call, ct)).Failure is { } failure
            ? LinodeResult.Fail(failure)
            : LinodeResult.Accept();
    }

    /// <summary>Sends a call and reads its answer as <typeparamref name="TWire" />.</summary>
    public async Task<LinodeResult<TWire>> SendAsync<TWire>(LinodeCall call, CancellationToken ct)
        where TWire : class
    {
        var answer = await ExchangeAsync(call, ct);

        // Value is set whenever Failure is null, so the success branch can dereference it. A read
        // problem throws instead of becoming a failure result.
        return answer.Failure is { } failure
            ? LinodeResult<TWire>.Fail(failure)
            : LinodeResult<TWire>.Accept(Read<TWire>(call, answer.Value!));
    }

    private async Task<LinodeResult<LinodeReply>> ExchangeAsync(
        LinodeCall call,
        CancellationToken ct
    )
    {
        using var message = BuildMessage(call);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException caught)
        {
            // No response exists yet, so the translated exception carries no status code.
            throw Translate(call, null, caught);
        }

        // The response is disposed even when Classify or Read throws.
        using (response)
        {
            try
            {
                // Redirects and host checks run before any body is read, so a body that came from
                // elsewhere is never parsed.
                RequireApiAnswer(call, response);

                var body = await _http.ReadBoundedAsync(
                    response,
                    _limits.MaxBodyBytes,
                    _limits.Deadline,
                    ct
                );

                // The bytes are decoded as UTF-8 whatever charset the response declares.
                return Classify(call, response, Encoding.UTF8.GetString(body));
            }
            catch (PluginHttpException caught)
            {
                throw Translate(call, response.StatusCode, caught);
            }
        }
    }

    private LinodeResult<LinodeReply> Classify(
        LinodeCall call,
        HttpResponseMessage response,
        string text
    )
    {
        if (response.IsSuccessStatusCode)
        {
            return LinodeResult<LinodeReply>.Accept(new LinodeReply(response.StatusCode, text));
        }

        // A null result means the status and error list match no known refusal. That answer is
        // treated as a platform fault below rather than as the user's refusal.
        if (LinodeErrors.Classify(response.StatusCode, ReadErrors(text), call.BadRequest) is { } failure)
        {
            _logger.LogWarning(
                "Linode {Operation} was refused (HTTP {Status}).",
                call.Operation,
                (int)response.StatusCode
            );

            return LinodeResult<LinodeReply>.Fail(failure);
        }

        throw new LinodeApiException(
            LinodeErrors.KindOf(response.StatusCode),
            call.Operation,
            response.StatusCode,
            "unexpected answer"
        );
    }

    /// <summary>
    /// Returns null when the text is not JSON, has no errors array, or has any entry without a
    /// reason. For example, two entries whose second reason is empty give null, not a one-entry
    /// list, so a partly readable answer is never classified from half its errors.
    /// </summary>
    private static List<LinodeErrorEntry>? ReadErrors(string text)
    {
        try
        {
            var wires = JsonSerializer.Deserialize<LinodeErrorWire>(text, LinodeJson.Options)?.Errors;

            if (wires is null)
            {
                return null;
            }

            var entries = new List<LinodeErrorEntry>();

            foreach (var wire in wires)
            {
                // The null-conditional also covers a null array element, which is treated like a
                // missing reason.
                if (string.IsNullOrEmpty(wire?.Reason))
                {
                    return null;
                }

                entries.Add(new LinodeErrorEntry(wire.Reason, wire.Field));
            }

            return entries;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static TWire Read<TWire>(LinodeCall call, LinodeReply reply)
        where TWire : class
    {
        try
        {
            // Deserialize returns null for the JSON literal null. That case gets its own "empty"
            // message, separate from malformed JSON.
            return JsonSerializer.Deserialize<TWire>(reply.Text, LinodeJson.Options)
                ?? throw new LinodeApiException(
                    LinodeApiFailureKind.Unexpected,
                    call.Operation,
                    reply.Status,
                    "the answer is empty"
                );
        }
        catch (JsonException)
        {
            throw new LinodeApiException(
                LinodeApiFailureKind.Unexpected,
                call.Operation,
                reply.Status,
                "the answer is not the expected JSON"
            );
        }
    }

    private void RequireApiAnswer(LinodeCall call, HttpResponseMessage response)
    {
        // Any 3xx, including 304, is rejected. A redirect the handler did not follow is not
        // treated as an API answer.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new LinodeApiException(
                LinodeApiFailureKind.Unexpected,
                call.Operation,
                response.StatusCode,
                "the platform answered with a redirect"
            );
        }

        PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);
    }

    /// <summary>
    /// Oversized and Foreign faults keep the status when one is known. Timeouts and unreachability
    /// never carry one. A fault value this switch does not know throws InvalidOperationException
    /// instead of being reported as a platform problem.
    /// </summary>
    private static LinodeApiException Translate(
        LinodeCall call,
        HttpStatusCode? status,
        PluginHttpException exception
    ) =>
        exception.Fault switch
        {
            PluginHttpFault.Oversized
                => Refuse(call, status, "the answer is larger than the plugin reads"),
            PluginHttpFault.Foreign
                => Refuse(call, status, "the answer did not come from the platform's address"),
            PluginHttpFault.TimedOut
                => new LinodeApiException(
                    LinodeApiFailureKind.TimedOut,
                    call.Operation,
                    "the platform did not answer within the deadline"
                ),
            PluginHttpFault.Unreachable
                => new LinodeApiException(
                    LinodeApiFailureKind.Unreachable,
                    call.Operation,
                    "the platform could not be reached"
                ),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };

    /// <summary>
    /// The status-free constructor is used when the fault happened before any response existed.
    /// </summary>
    private static LinodeApiException Refuse(
        LinodeCall call,
        HttpStatusCode? status,
        string problem
    ) =>
        status is { } code
            ? new LinodeApiException(LinodeApiFailureKind.Unexpected, call.Operation, code, problem)
            : new LinodeApiException(LinodeApiFailureKind.Unexpected, call.Operation, problem);

    /// <summary>
    /// The returned message is owned and disposed by ExchangeAsync.
    /// </summary>
    private HttpRequestMessage BuildMessage(LinodeCall call)
    {
        var message = new HttpRequestMessage(
            call.Method,
            _endpoint.Resolve(call.Path, call.Query)
        );

        message.Headers.Authorization = _endpoint.Authorization();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (call.Filter is { } filter)
        {
            message.Headers.Add(LinodeQuery.FilterHeader, filter);
        }

        if (call.Body is { } body)
        {
            // StringContent labels the body application/json with a UTF-8 charset, matching the
            // encoding used to write it.
            message.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
        }

        return message;
    }
}
