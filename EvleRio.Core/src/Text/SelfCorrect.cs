namespace EvleRio.Core.Text;

/// The speaker fixing their own sentence ("one five no wait two five", "Monday no
/// Tuesday"): the earlier words are cut when the repair names the same kind of
/// thing, or repeats words already spoken.
public static class SelfCorrect
{
    // "no" alone and "oh no" are statements far more often than repairs; a
    // repair follows "no" with a partner.
    static readonly string[][] markers =
    {
        new[] { "sorry" }, new[] { "no", "wait" }, new[] { "wait", "no" },
        new[] { "actually", "no" }, new[] { "or", "rather" }, new[] { "i", "mean" },
    };
    /// <summary>
    /// "zero" and "one" are absent, so they never give the number kind. Restart handles them
    /// separately.
    /// </summary>
    static readonly HashSet<string> numberWords = new() { "two", "three", "four", "five", "six", "seven", "eight", "nine",
        "ten", "eleven", "twelve", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred", "thousand" };
    static readonly HashSet<string> dayWords = new() { "monday", "tuesday", "wednesday", "thursday", "friday",
        "saturday", "sunday", "today", "tomorrow", "yesterday" };
    static readonly HashSet<string> monthWords = new() { "january", "february", "march", "april", "may", "june", "july",
        "august", "september", "october", "november", "december" };
    // A marker right after one of these words is part of a statement ("I'm
    // sorry", "I feel sorry"), not a repair.
    static readonly HashSet<string> apologyLeads = new() { "i'm", "im", "i’m", "am", "so", "really", "very",
        "be", "feel", "felt", "was", "were", "say", "said", "not", "is", "are" };

    /// <summary>
    /// Apostrophes survive, so "i'm" stays as it is.
    /// </summary>
    internal static string Bare(string w) => w.ToLowerInvariant().Trim(',', '.', '?', '!', ';', ':', '"', '(', ')');

    /// The kind a word names: a number word or figure, a day, a month. "may"
    /// and "march" count as months only when capitalized.
    internal static string? Kind(string w)
    {
        var b = Bare(w);
        // A figure starts with a digit and then holds only digits or $%.,:kK, as in "3:30", "5k"
        // or "10%". "$5" is not a figure.
        if (numberWords.Contains(b) || (b.Length > 0 && char.IsDigit(b[0]) && b.All(c => char.IsDigit(c) || "$%.,:kK".Contains(c)))) return "number";
        if (dayWords.Contains(b)) return "day";
        return monthWords.Contains(b) && (char.IsUpper(Util.First(w)) || b is not ("may" or "march")) ? "month" : null;
    }

    public static string DropSelfCorrections(string text)
    {
        var words = text.Split(' ').ToList();
        // Starts at 1 because a marker needs a word before it.
        for (var i = 1; i < words.Count;)
        {
            // The bound ensures a repair word follows the marker. The first marker in table order
            // wins.
            var mark = Array.Find(markers, m => i + m.Length < words.Count && Enumerable.Range(0, m.Length).All(k => Bare(words[i + k]) == m[k]));
            if (mark is null || apologyLeads.Contains(Bare(words[i - 1])) || Util.Last(words[i - 1]) == '?') { i++; continue; }
            // The marker opens a new sentence, so the scan starts back in the previous sentence.
            var blocked = words[i - 1].Length > 0 && ".!".Contains(Util.Last(words[i - 1]));
            var right = i + mark.Length; var start = blocked ? i - 1 : i;
            while (start > 0 && !(words[start - 1].Length > 0 && ".?!".Contains(Util.Last(words[start - 1])))) start--;
            int? cut = blocked ? AcrossBreak(words, i, right, start, mark) : ReplacedFrom(words, i, right, start, mark.SequenceEqual(new[] { "i", "mean" }));
            if (cut is not { } c) { i++; continue; }
            // When the cut begins a sentence, the repair's first word takes its capital.
            if (c == start && words[right].Length > 0 && char.IsLower(words[right][0])) words[right] = Util.UpperFirst(words[right]);
            // "Monday no wait Tuesday": the repair is "Tuesday", which matches the day "Monday",
            // so c points at "Monday" and "Monday no wait" is removed.
            words.RemoveRange(c, right - c);
            // Resumes after the repair's first word, so the repair is not cut again as a
            // correction of itself.
            i = c + 1;
        }
        return string.Join(" ", words);
    }

    /// The repair names the same kind as a word just before the marker ("5
    /// minutes" becomes "8 minutes"), or starts with a word spoken a little
    /// earlier and shares at least two words with what it replaces.
    private static int? ReplacedFrom(List<string> w, int i, int right, int start, bool isMean)
    {
        var replacement = w[right];
        // Looks back at most three words, nearest first.
        if (Kind(replacement) is { } kind)       // a number cuts the words it replaces
            for (var c = i - 1; c >= Math.Max(start, i - 3); c--)
                if (Kind(w[c]) == kind) return c;
        // A capitalized word ending in a comma before the marker, and a
        // capitalized replacement other than "I", swaps just that word.
        if (i - 1 > start && char.IsUpper(Util.First(w[i - 1])) && char.IsUpper(Util.First(replacement)) && Bare(replacement) != "i" && w[i - 1].EndsWith(','))
            return i - 1;
        if (isMean || Bare(replacement) == "i") return null;       // "I mean" alone says what the speaker means
        // The replacement REPEATS words from what it replaces ("She's my friend no
        // she is my partner"), where "3 pm no 11 am" or "clean their bunks and
        // change their beds" say something different by saying it.
        for (var c = i - 1; c >= Math.Max(start, i - 4); c--)
            if (Bare(w[c]) == Bare(replacement))
            {
                // Handles "at 5 no at 6": the shared word is followed by one word whose kind the
                // word after the repair shares.
                if (c + 2 == i && right + 1 < w.Count)
                {
                    var k2 = Kind(w[c + 1]);
                    if (k2 is not null && Kind(w[right + 1]) == k2) return c;
                }
                // One shared word is not enough: require two.
                var before = w.Skip(c).Take(i - c).Select(Bare).ToHashSet();
                // The repair side counts at most four words.
                var after = w.Skip(right).Take(Math.Min(right + 4, w.Count) - right).Select(Bare).ToHashSet();
                // Only the nearest repeated word is tried. A farther match is never reached.
                return before.Intersect(after).Count() >= 2 ? c : null;
            }
        return null;
    }

    /// After a sentence break the repair must name a kind: the same kind as the
    /// word just before the marker, or as an earlier word whose next word comes
    /// again after the repair ("On Tuesday no on Thursday").
    private static int? AcrossBreak(List<string> w, int i, int right, int start, string[] mark)
    {
        var kind = Kind(w[right]);
        if (kind is null) return null;
        // After "sorry", the adjacent-word match is not enough. It needs the next-word check
        // below.
        if (!mark.SequenceEqual(new[] { "sorry" }) && Kind(w[i - 1]) == kind) return i - 1;
        for (var c = i - 1; c >= Math.Max(start, i - 3); c--)
            if (Kind(w[c]) == kind && c + 1 < i && right + 1 < w.Count && Bare(w[c + 1]) == Bare(w[right + 1])) return c;
        return null;
    }

    /// Spoken restarts: the same words said again, either immediately or after
    /// a word or two ("we do... we do games").
    static readonly HashSet<string> joiners = new() { "and", "or", "but", "then", "so", "because", "if", "when",
        "while", "not", "than", "nor", "plus", "with", "from", "to", "versus", "vs", "is", "was", "are", "were", "am", "be", "that", "which", "who" };
    static readonly HashSet<string> subjects = new() { "i", "we", "you", "they", "he", "she", "it", "i'm", "we're", "you're", "they're", "i'll", "we'll", "i've", "we've" };

    public static string DropRestarts(string text)
    {
        var w = text.Split(' ').ToList();
        // i stays put after a removal, so the same spot is checked again for a further restart.
        var i = 0;
        while (i < w.Count)
        {
            var cut = Restart(w, i) ?? SwappedSubject(w, i);
            if (cut is not { } c) { i++; continue; }
            // Worked out before the removal, while w[i - 1] is still the word that precedes the
            // first round.
            var isFront = i == 0 || (w[i - 1].Length > 0 && ".?!".Contains(Util.Last(w[i - 1])));
            w.RemoveRange(i, c - i);
            if (isFront && w[i].Length > 0 && char.IsLower(w[i][0])) w[i] = Util.UpperFirst(w[i]);
        }
        return string.Join(" ", w);
    }

    /// A run of two to six words said again, right away or, for three or more,
    /// after up to two words that are not connectors. The run carries no
    /// punctuation, and runs made only of numbers are spared.
    private static int? Restart(List<string> w, int i)
    {
        static bool Clean(string s) => s.Length > 0 && !",.?!;:".Contains(s[^1]);
        // The longest run and the immediate repeat are tried first.
        for (var n = 6; n >= 2; n--)
            for (var retold = 0; retold <= (n >= 3 ? 2 : 0); retold++)
            {
                var again = i + n + retold;
                if (again + n > w.Count) continue;
                // Only the first round and the gap words must end without punctuation. The second
                // round may end with it.
                if (!w.Skip(i).Take(again - i).All(Clean)) continue;
                if (w.Skip(i + n).Take(retold).Any(x => joiners.Contains(Bare(x)))) continue;
                if (!Enumerable.Range(0, n).All(k => Bare(w[i + k]) == Bare(w[again + k]))) continue;
                // "five five five five" is spared as a spoken number.
                if (w.Skip(i).Take(n).All(x => Kind(x) == "number" || new[] { "oh", "zero", "one" }.Contains(Bare(x)))) continue;
                return again;
            }
        return null;
    }

    private static bool HasBreak(string s, string marks) => s.Length > 0 && marks.Contains(s[^1]);

    /// The same words said again with another subject: "I love grapes we love
    /// grapes". The second subject may be doubled ("we we love grapes").
    private static int? SwappedSubject(List<string> w, int i)
    {
        var s = Bare(w[i]);
        if (!subjects.Contains(s)) return null;
        for (var n = 5; n >= 3; n--)
        {
            var start = i + n;
            if (start + 1 >= w.Count) continue;
            var again = Bare(w[start]) == Bare(w[start + 1]) && subjects.Contains(Bare(w[start])) ? start + 1 : start;
            // A word must follow the second round for the "too"/"and" check.
            if (again + n >= w.Count) continue;
            var other = Bare(w[again]);
            if (!subjects.Contains(other) || other == s) continue;
            // Every word of the first round but its last must be unpunctuated.
            if (!w.Skip(i).Take(start - 1 - i).All(x => !HasBreak(x, ",.?!;:"))) continue;
            if (HasBreak(w[start - 1], "?!;:")) continue; // a comma may close the first round
            if (!w.Skip(again).Take(n).All(x => !HasBreak(x, ",.?!;:"))) continue;
            // The subjects differ, so the comparison starts at the word after each subject.
            if (!Enumerable.Range(1, n - 1).All(k => Bare(w[i + k]) == Bare(w[again + k]))) continue;
            // A following "too" or "and" adds to the first round rather than recasting it.
            var next = Bare(w[again + n]);
            if (next is "too" or "also" or "as" or "and" or "or" or "but") continue;
            return again;
        }
        return null;
    }
}
