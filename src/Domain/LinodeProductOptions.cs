using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// Turning the plain configuration values of a product into the typed choices the client sends.
/// </summary>
public static class LinodeProductOptions
{
    /// <summary>The configuration key of the backup choice.</summary>
    public const string BackupsKey = "backups";

    /// <summary>The value of the configuration that enables automatic backups.</summary>
    public const string BackupsOn = "enabled";

    /// <summary>The value of the configuration that disables automatic backups.</summary>
    public const string BackupsOff = "disabled";

    /// <summary>The configuration key of the boot choice.</summary>
    public const string BootedKey = "booted";

    /// <summary>The value of the configuration that starts the instance after ordering it.</summary>
    public const string BootedOn = "true";

    /// <summary>The value of the configuration that leaves the instance stopped after ordering it.</summary>
    public const string BootedOff = "false";

    /// <summary>Reads the product choices, where an absent option selects its built-in default.</summary>
    public static LinodeInstanceOptions? Parse(IReadOnlyDictionary<string, string>? options)
    {
        // A null dictionary takes every default, the same as an empty one.
        if (options is null)
        {
            return LinodeInstanceOptions.Default;
        }

        var defaults = LinodeInstanceOptions.Default;

        // Both choices must read. One unknown value makes the whole result null, so a partial set
        // of choices is never applied. Because of short-circuiting, the boot choice is not read
        // after a bad backup value.
        return TryRead(options, BackupsKey, BackupsOn, BackupsOff, defaults.BackupsEnabled, out var backupsEnabled)
               && TryRead(options, BootedKey, BootedOn, BootedOff, defaults.Booted, out var booted)
            ? new LinodeInstanceOptions(backupsEnabled, booted)
            : null;
    }

    /// <summary>An absent value selects the default; any other unknown value is rejected.</summary>
    private static bool TryRead(
        IReadOnlyDictionary<string, string> options,
        string key,
        string onWord,
        string offWord,
        bool fallback,
        out bool value)
    {
        // The fallback is written even when the value is refused, so only the return value tells
        // acceptance.
        value = fallback;

        // A missing key and a blank or whitespace-only value both select the default.
        if (!options.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // The string comparison is ordinal and case-sensitive, so "Enabled" or "TRUE" is refused
        // rather than defaulted.
        if (raw == onWord)
        {
            value = true;
            return true;
        }

        if (raw == offWord)
        {
            value = false;
            return true;
        }

        return false;
    }
}
