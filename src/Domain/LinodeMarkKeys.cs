using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

using LinodeMark = Enums.LinodeMark;

/// <summary>The key a mark is stored under, built in the one place that writes it.</summary>
/// <remarks>
/// The key string is written out once rather than concatenated in several places to drift.
/// </remarks>
public static class LinodeMarkKeys
{
    /// <summary>The start of every key: <c>instance:{id}:{mark}</c>.</summary>
    public const string Prefix = "instance:";

    public const string SetValue = "1";

    private const string SuspendedWord = "suspended";
    private const string WasRunningWord = "was-running";

    public static string For(long id, LinodeMark mark)
    {
        // An unmapped mark throws rather than writing a key under a guessed word.
        var word = mark switch
        {
            LinodeMark.Suspended => SuspendedWord,
            LinodeMark.WasRunning => WasRunningWord,
            _ => throw new InvalidOperationException("The mark is a value this code does not handle.")
        };

        // Invariant culture keeps the id as plain digits with an ASCII minus sign. For example, id
        // 123 with Suspended gives "instance:123:suspended".
        return $"{Prefix}{id.ToString(CultureInfo.InvariantCulture)}:{word}";
    }
}
