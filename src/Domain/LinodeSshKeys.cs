using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The shape of a public key accepted for installation for <c>root</c>, checked before the
/// create call so a mistyped key is refused early.
/// </summary>
public static class LinodeSshKeys
{
    /// <summary>The prefixes of the accepted key types.</summary>
    private static readonly string[] KeyTypePrefixes = ["ssh-", "ecdsa-", "sk-"];

    /// <summary>The largest public key accepted.</summary>
    public const int MaxKeyLength = 8192;

    /// <summary>
    /// A single line starting with a known key type prefix, with no control character that
    /// could fold a second key into it.
    /// </summary>
    public static bool IsValid(string? key)
    {
        // char.IsControl catches CR, LF and tab, so text with a second key on a new line is
        // refused. Null and whitespace-only keys are refused too.
        if (string.IsNullOrWhiteSpace(key) || key.Length > MaxKeyLength || key.Any(char.IsControl))
        {
            return false;
        }

        // Only the prefix is checked, and ordinally, so "SSH-rsa" fails. Everything after the
        // prefix is left to Linode.
        return KeyTypePrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));
    }
}
