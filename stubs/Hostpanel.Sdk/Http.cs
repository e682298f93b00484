// Stand-in for the panel's plug-in SDK (Hostpanel.Sdk.Plugins.Http), which can't be had here:
// the HTTP sender the panel gives plug-ins, doing its work for real.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An HTTP exchange that broke the limits it was sent under.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>Which limit was broken.</summary>
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends a plug-in's requests with a deadline measured on the panel's clock, reads answers up to
/// a size cap, and checks where the final answer came from.
/// </summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>
    /// Sends the message and returns once the headers are in. A deadline that passes is
    /// <see cref="PluginHttpFault.TimedOut"/>, a connection that fails
    /// <see cref="PluginHttpFault.Unreachable"/>; the caller's own cancellation is thrown as it is.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage message, TimeSpan deadline, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException caught) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, "The request passed its deadline.", caught);
        }
        catch (HttpRequestException caught)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, "The server could not be reached.", caught);
        }
    }

    /// <summary>
    /// Reads the body, refusing one over <paramref name="maxBytes"/> as
    /// <see cref="PluginHttpFault.Oversized"/> and one that outlasts the deadline as
    /// <see cref="PluginHttpFault.TimedOut"/>.
    /// </summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan deadline, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.Oversized, "The answer is larger than the cap.");
        }

        using var timer = new CancellationTokenSource(deadline, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var body = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.Oversized, "The answer is larger than the cap.");
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException caught) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, "The answer passed its deadline.", caught);
        }
        catch (IOException caught)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, "The answer broke off.", caught);
        }
    }

    /// <summary>
    /// Refuses, as <see cref="PluginHttpFault.Foreign"/>, an answer whose request was not to the
    /// base address's scheme, host and port.
    /// </summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != baseAddress.Port)
        {
            throw new PluginHttpException(PluginHttpFault.Foreign, "The answer came from another address.");
        }
    }
}
