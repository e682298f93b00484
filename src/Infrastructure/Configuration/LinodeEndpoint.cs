using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Linode.Infrastructure.Configuration;

/// <summary>
///     The verified, safe-to-call form of a server row's connection fields: a fixed HTTPS base
///     address plus the parsed token. Only the closed Linode API (api.linode.com:443, SSL) yields
///     one — an arbitrary host could otherwise turn a configured Linode account into an
///     SSRF / credential-forwarding pivot. Linode's management surface is one API, so there is a
///     single base address.
/// </summary>
public sealed class LinodeEndpoint
{
    private const string BearerScheme = "Bearer";
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";
    private const string LinodeApiHostName = "api.linode.com";
    private const int DefaultHttpsPort = 443;
    private const string ApiVersionPrefix = "/v4/";

    private static readonly Uri ApiAddress = new UriBuilder(Uri.UriSchemeHttps, LinodeApiHostName, DefaultHttpsPort).Uri;

    private readonly string _token;

    private LinodeEndpoint(string token) => _token = token;

    /// <summary>The fixed HTTPS base address the endpoint was built around.</summary>
    public Uri BaseAddress => ApiAddress;

    /// <summary>
    ///     The verified API endpoint a server row selects, or <c>null</c> when it is the
    ///     insecure/unscoped one (non-SSL, no token, a malformed token, or an unauthorized host).
    /// </summary>
    public static LinodeEndpoint? TryCreate(PanelServerConnection server)
    {
        // Tokens are never trimmed or repaired. Any whitespace or control character anywhere
        // rejects the row, so the header carries exactly the stored value.
        if (!server.UseSsl || string.IsNullOrWhiteSpace(server.ApiToken)
            || server.ApiToken.Any(IsUnsafeInHeader))
        {
            return null;
        }

        return IsApiServer(server) ? new LinodeEndpoint(server.ApiToken) : null;
    }

    /// <summary>Resolves a versioned API path (relative to <c>/v4/</c>) with the query arguments appended.</summary>
    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Keys and values are percent-encoded, so an '&' or '=' inside a value cannot create extra
        // arguments. An empty query yields no arguments.
        var args = string.Join(
            ArgumentSeparator,
            query.Select(pair =>
                $"{Uri.EscapeDataString(pair.Key)}{ValueSeparator}{Uri.EscapeDataString(pair.Value)}"));
        return new UriBuilder(BaseAddress) { Path = ApiVersionPrefix + path, Query = args }.Uri;
    }

    /// <summary>The <c>Authorization: Bearer …</c> header carrying the credential.</summary>
    public AuthenticationHeaderValue Authorization() => new(BearerScheme, _token);

    /// <summary>
    /// Masks the token so that logging an endpoint never prints the credential.
    /// </summary>
    public override string ToString() => $"LinodeEndpoint {{ BaseAddress = {BaseAddress}, Token = *** }}";

    /// <summary>
    /// The host compares case-insensitively, as DNS names do. A null port means the scheme default,
    /// so only null or 443 passes.
    /// </summary>
    private static bool IsApiServer(PanelServerConnection server) =>
        string.Equals(server.Hostname, LinodeApiHostName, StringComparison.OrdinalIgnoreCase)
        && server.Port is null or DefaultHttpsPort;

    private static bool IsUnsafeInHeader(char character) =>
        // Whitespace and control characters could smuggle a header delimiter inside a malformed token.
        char.IsWhiteSpace(character) || char.IsControl(character);
}
