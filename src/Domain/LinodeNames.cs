namespace Renrelia.Hostpanel.Plugins.Linode.Domain;

/// <summary>
/// The rule for a Linode's name.
/// </summary>
public static class LinodeNames
{
    /// <summary>
    /// A name is <see cref="MinLength"/> to <see cref="MaxLength"/> characters, a lower-case letter
    /// first, a letter or digit last, and in between letters, digits and the separators
    /// <c>-_.</c>, never two separators in a row.
    /// </summary>
    public static bool IsValid(string? name)
    {
        if (name is null || name.Length is < MinLength or > MaxLength)
        {
            return false;
        }

        // The first character must be a lower-case letter, so names starting with a digit,
        // upper-case letter or separator fail. The last must be a letter or digit, so a trailing
        // separator fails.
        if (!IsLetter(name[0]) || !IsAlphanumeric(name[^1]))
        {
            return false;
        }

        // The loop starts at 1 because the first character is already checked, and name[index - 1]
        // below always exists.
        for (var index = 1; index < name.Length; index++)
        {
            var character = name[index];

            if (!IsAlphanumeric(character) && !IsSeparator(character))
            {
                return false;
            }

            // Only adjacent separators fail: "a-b.c" passes, while "a-.b" and "a--b" fail.
            if (IsSeparator(character) && IsSeparator(name[index - 1]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLetter(char character) => character is >= 'a' and <= 'z';

    private static bool IsAlphanumeric(char character) => IsLetter(character) || character is >= '0' and <= '9';

    private static bool IsSeparator(char character) => Separators.Contains(character, StringComparison.Ordinal);

    public const int MinLength = 3;
    public const int MaxLength = 64;

    private const string Separators = "-_.";
}
