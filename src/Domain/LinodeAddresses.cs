/*
 * Picks the public address an instance is reached by from the platform's text. Ipv4From runs each
 * entry through PublicIpv4 and keeps the first survivor. PublicIpv4 checks the dot count, parses,
 * drops the unspecified address, then asks IsPrivate about the octets. Ipv6From strips any prefix
 * length before parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The one public address an instance is known by, where the platform hands over
/// a list of them.
/// </summary>
public static class LinodeAddresses
{
    /// <summary>
    /// Exactly three dots are required because IPAddress.TryParse also accepts shortened forms such
    /// as 127.1.
    /// </summary>
    private const int Ipv4DotCount = 3;
    private const char Ipv4Separator = '.';
    private const char Ipv6Separator = ':';
    private const char PrefixSeparator = '/';
    private const byte PrivateTenBlock = 10;
    private const byte PrivateOneSevenTwoBlock = 172;
    private const byte PrivateOneSevenTwoLow = 16;
    private const byte PrivateOneSevenTwoHigh = 31;
    private const byte PrivateOneNineTwoBlock = 192;
    private const byte PrivateOneNineTwoSecond = 168;

    public static string? Ipv4From(IReadOnlyList<string>? addresses)
        => addresses?.Select(PublicIpv4).FirstOrDefault(address => address is not null);

    public static string? Ipv6From(string? text)
    {
        // "2001:db8::1/64" becomes "2001:db8::1"; text without a slash passes unchanged.
        var address = text?.Split(PrefixSeparator)[0];
        if (string.IsNullOrWhiteSpace(address) || !address.Contains(Ipv6Separator, StringComparison.Ordinal))
        {
            return null;
        }

        return IPAddress.TryParse(address, out var parsed)
               && parsed.AddressFamily == AddressFamily.InterNetworkV6
               && !parsed.Equals(IPAddress.IPv6Any)
            ? parsed.ToString()
            : null;
    }

    private static string? PublicIpv4(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Count(character => character == Ipv4Separator) != Ipv4DotCount)
        {
            return null;
        }

        if (!IPAddress.TryParse(text, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || address.Equals(IPAddress.Any))
        {
            return null;
        }

        var bytes = address.GetAddressBytes();
        return IsPrivate(bytes) ? null : address.ToString();
    }

    private static bool IsPrivate(byte[] bytes)
        => bytes[0] == PrivateTenBlock
           || (bytes[0] == PrivateOneSevenTwoBlock
               && bytes[1] is >= PrivateOneSevenTwoLow and <= PrivateOneSevenTwoHigh)
           || (bytes[0] == PrivateOneNineTwoBlock && bytes[1] == PrivateOneNineTwoSecond);
}
