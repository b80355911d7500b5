using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>Small string and regex helpers shared by the text passes.</summary>
internal static class Util
{
    /// <summary>
    /// CultureInvariant keeps case-insensitive matching the same whatever the current culture is.
    /// </summary>
    public const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    public const RegexOptions None = RegexOptions.CultureInvariant;

    /// <summary>Regex replace, case-insensitive unless told otherwise.</summary>
    public static string Swap(string s, string pattern, string template, RegexOptions options = IC)
        => Regex.Replace(s, pattern, template, options);

    /// <summary>Escape a symbol for use as a replacement template.</summary>
    public static string Literal(string s) => s.Replace("$", "$$");

    /// <summary>
    /// Returns '\0' for an empty string, and First does the same.
    /// </summary>
    public static char Last(string s) => s.Length != 0 ? s[^1] : '\0';

    public static char First(string s) => s.Length != 0 ? s[0] : '\0';

    public static bool IsPunct(char c) => char.IsPunctuation(c);

    /// <summary>Strip punctuation from both ends of a word.</summary>
    public static string TrimPunct(string s)
    {
        var start = 0;
        var end = s.Length;
        while (start < end && char.IsPunctuation(s[start])) start++;
        while (end > start && char.IsPunctuation(s[end - 1])) end--;
        // A word made only of punctuation comes back as "".
        return s[start..end];
    }

    /// <summary>
    /// Non-breaking spaces are trimmed too; other whitespace such as newlines stays.
    /// </summary>
    public static string TrimSpaces(string s) => s.Trim(' ', '\t', '\u00A0');

    public static string UpperFirst(string s)
        => s.Length != 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
}
