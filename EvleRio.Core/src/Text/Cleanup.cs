using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Deterministic text cleanup: drop filler words, expand slang, tidy
/// punctuation. AI is only used when a case needs it.
/// </summary>
public static class Cleanup
{
    // Self corrections, enumerations and the like need rephrasing
    static readonly string[] routerPatterns =
    [
        @"\b(actually|i mean|no wait|wait no|sorry|scratch that|or rather|let me rephrase|not that)\b",
        @"\b(number (one|two|three|1|2|3)|firstly|secondly|first of all|bullet|point (one|1)|step (one|1)|new line|new paragraph|full stop|question mark|exclamation mark|comma)\b",
        @"\b(mm-?hmm)\b",
        @"\b(\w+) \1\b",
    ];

    public static string StripFillers(string text)
    {
        // An adjoining comma goes with the filler, so "So, um, we" becomes "So we".
        var o = Util.Swap(text, @",?\s*\b(u+m+|u+h+|e+r+m*)\b,?", "", Util.IC);
        o = Util.TrimSpaces(Util.Swap(o, @"\s{2,}", " ", RegexOptions.CultureInvariant));
        // Removing a leading filler can expose a lower-case word: "Um, so we" becomes "so we" and
        // then "So we".
        if (text.Length > 0 && char.IsUpper(text[0]) && o.Length > 0 && char.IsLower(o[0]))
        {
            o = Util.UpperFirst(o);
        }
        return o;
    }

    public static bool NeedsAI(string text, string rule)
    {
        // The patterns are matched against lower-cased text, so they are written in lower case.
        var t = text.ToLowerInvariant();
        if (routerPatterns.Any(p => Regex.IsMatch(t, p, RegexOptions.CultureInvariant)))
        {
            return true;
        }
        // repeated phrase of two to four words, commas ignored
        if (Regex.IsMatch(t.Replace(",", ""), @"\b([\w']+(?: [\w']+){1,3}) (?:[\w']+ ){0,2}\1\b",
                          RegexOptions.CultureInvariant))
        {
            return true;
        }
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Messaging goes to AI above 25 words and other rules above 60. Code never goes on length
        // alone.
        if (rule == "messaging" && words > 25)
        {
            return true;
        }
        return rule != "code" && words > 60;
    }

    // Em dashes and en dashes with their surrounding spaces into commas
    public static string NoDashes(string s) =>
        Util.Swap(s, @"\s*[—–]\s*", ", ", RegexOptions.CultureInvariant);

    // Spoken contractions expand, keeping case, so "Gotta run." becomes
    // "Got to run."
    internal static readonly (string Spoken, string Full)[] SpokenForms =
    [
        ("gonna", "going to"), ("wanna", "want to"), ("lemme", "let me"),
        ("gimme", "give me"), ("gotta", "got to"), ("kinda", "kind of"),
        ("sorta", "sort of"), ("outta", "out of"), ("tryna", "trying to"),
        ("dunno", "don't know"),
    ];

    // "gotta" additionally needs the helper verb back: I gotta be becomes
    // I've got to be
    public static string NoSlang(string text)
    {
        var o = Util.Swap(text, @"\b(I|you|we|they) gotta\b", "$1've got to", Util.IC);
        foreach (var (spoken, full) in SpokenForms)
        {
            o = Regex.Replace(o, @"\b" + spoken + @"\b", m =>
            {
                var v = m.Value;
                // All-caps input stays all-caps, so "GONNA" gives "GOING TO".
                if (v == v.ToUpperInvariant())
                {
                    return full.ToUpperInvariant();
                }
                return char.IsUpper(v[0]) ? Util.UpperFirst(full) : full;
            }, Util.IC);
        }
        return o;
    }

    // Text getting inserted at a cursor given its character before it, so no
    // space when the cursor already has one on either side
    public static string WithLeadingSpace(string text, char? prev) =>
        prev is { } p && text.Length > 0 && !char.IsWhiteSpace(p) && !char.IsWhiteSpace(text[0]) &&
        !"([{\"'“‘/@#-".Contains(p) && !".,;:!?)]}'’\"…".Contains(text[0])
            ? " " + text
            : text;

    // Browser tab title cleanup: unread counter out, everything after a
    // separator out, spaces trimmed
    public static string CleanTitle(string title)
    {
        var t = Regex.Replace(title, @"^\(\d+\)\s*", "");
        // Each cut shortens the title, so it ends at whichever separator comes first: "(3) Inbox -
        // Mail | Web" gives "Inbox".
        foreach (var sep in new[] { " - ", " | ", " • ", " – ", " — " })
        {
            var i = t.IndexOf(sep, StringComparison.Ordinal);
            if (i >= 0)
            {
                t = t[..i];
            }
        }
        return Util.TrimSpaces(t);
    }
}
