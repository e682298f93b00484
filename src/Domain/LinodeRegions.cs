using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The shape of a Linode region identifier.
/// </summary>
public static class LinodeRegions
{
    /// <summary>The shortest identifier accepted, such as <c>us</c>.</summary>
    public const int MinLength = 2;

    /// <summary>The longest identifier accepted.</summary>
    public const int MaxLength = 32;

    private const char Hyphen = '-';

    /// <summary>
    /// Two to thirty-two lowercase letters, digits and hyphens, starting with a letter.
    /// </summary>
    public static bool IsValid(string? region)
    {
        // The emptiness check guards region[0]. "us-east" passes, while "1us" and "US" fail.
        if (string.IsNullOrEmpty(region) || region.Length is < MinLength or > MaxLength || !IsLetter(region[0]))
        {
            return false;
        }

        return region.All(character => IsLetter(character) || char.IsAsciiDigit(character) || character == Hyphen);
    }

    /// <summary>
    /// Only ASCII a-z counts as a letter. Uppercase and accented letters are refused.
    /// </summary>
    private static bool IsLetter(char character) => character is >= 'a' and <= 'z';
}
