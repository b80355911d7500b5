/*
 * Rewrites transcribed speech into written numbers and checks an edited reply against the text it
 * came from. Fix first finds runs of spoken digits, formats qualifying runs as Australian-style
 * phone numbers or bare digit strings, and swaps each for a numbered [[N…]] placeholder whose
 * value goes into a returned table. The remaining text then passes through NumberWordsAsDigits,
 * Times, Money and Ratios in that order. The static word tables are shared read-only lookups for
 * these passes. ReplyCheck.Problem counts reply words absent from the sent text and flags empty,
 * shortened, padded or repeated replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>Turns spoken numbers into digits.</summary>
public static class Numbers
{
    /// <summary>
    /// Cuts s into consecutive pieces of the given lengths and joins them with spaces, e.g.
    /// "412345678" with [3, 3, 3] gives "412 345 678"; Math.Min keeps Substring from reading past
    /// the end when the groups ask for more characters than s has.
    /// </summary>
    static string Spaced(string s, int[] groups)
    {
        var parts = new List<string>();
        var i = 0;
        foreach (var g in groups)
        {
            var take = Math.Min(g, s.Length - i);
            parts.Add(s.Substring(i, take));
            i += take;
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Takes a bare digit string and returns it grouped as a phone number, or null when it fits
    /// none of the shapes below; plus is true when the word "plus" came before the digits.
    /// </summary>
    public static string PhoneFormat(string d, bool plus)
    {
        // Eleven digits starting 61 carry the country code and are checked before plus is looked
        // at: "61412345678" gives "+61 412 345 678" and "61298765432" gives "+61 2 9876 5432".
        if (d.Length == 11 && d.StartsWith("61"))
        {
            var rest = d[2..];
            return "+61 " + Spaced(rest, rest.StartsWith('4') ? [3, 3, 3] : [1, 4, 4]);
        }
        // After a spoken "plus", any run of eight or more digits is kept as it is behind a + sign;
        // shorter runs give null.
        if (plus) return d.Length >= 8 ? "+" + d : null;
        // Without a prefix only ten digits qualify: 04/05 numbers split 4-3-3 ("0412345678" gives
        // "0412 345 678"), 02/03/07/08 split 2-4-4, and 1300/1800 split 4-3-3.
        if (d.Length != 10) return null;
        if (d.StartsWith("04") || d.StartsWith("05")) return Spaced(d, [4, 3, 3]);
        if (new[] { "02", "03", "07", "08" }.Any(d.StartsWith)) return Spaced(d, [2, 4, 4]);
        if (d.StartsWith("1300") || d.StartsWith("1800")) return Spaced(d, [4, 3, 3]);
        return null;
    }

    /// <summary>
    /// Result of DigitRun: the collected digits, the index just past the last word consumed,
    /// whether every word was a spoken digit word, and whether double or triple was used.
    /// </summary>
    record Run(string Digits, int End, bool SpokenOnly, bool Repeated);

    // A leading "double" or "triple" before a digit word repeats that digit.
    static Run DigitRun(List<string> w, int i)
    {
        var digits = new StringBuilder();
        var end = i;
        var spokenOnly = true;         // nothing but spoken digit words
        var repeated = false;
        // Words are compared after lower-casing and trimming edge punctuation, so "five," still
        // counts as five.
        while (end < w.Count)
        {
            var low = w[end].ToLowerInvariant().Trim(edge);
            if (digitWords.TryGetValue(low, out var d)) digits.Append(d);
            else if ((low == "double" || low == "triple") && end + 1 < w.Count
                && digitWords.TryGetValue(w[end + 1].ToLowerInvariant().Trim(edge), out var d2))
            {
                // "double two" appends "22" and "triple oh" "000"; the extra end += 1 together
                // with the end++ below consumes both words.
                digits.Append(new string(d2[0], low == "double" ? 2 : 3));
                repeated = true;
                end += 1;
            }
            else if (low.Length > 0 && low.All(c => char.IsDigit(c) || c == '-')
                     && char.IsDigit(low[0]))
            {
                // A written token such as "0412" or "04-12" contributes its digits with hyphens
                // dropped and marks the run as not purely spoken.
                digits.Append(new string(low.Where(char.IsDigit).ToArray()));
                spokenOnly = false;
            }
            else break;
            end++;
            // The run ends after a word for which Util.Last is one of .?!;:, which keeps digits
            // from running across a sentence end; a comma is not in that set.
            if (".?!;:".Contains(Util.Last(w[end - 1])) && w[end - 1].Length > 0) break;
        }
        // null when the word at i starts no run, so the caller just steps past it.
        return end > i ? new Run(digits.ToString(), end, spokenOnly, repeated) : null;
    }

    /// <summary>Replaces each spoken run with a [[N1]] placeholder holding its digit string.</summary>
    public static (string Text, Dictionary<string, string> Table) Fix(string text)
    {
        // Words are split on single spaces, and this list is edited in place as runs are replaced,
        // so every index below refers to its current state.
        var w = text.Split(' ').ToList();
        var table = new Dictionary<string, string>();
        var i = 0;
        while (i < w.Count)
        {
            // A leading "plus" is not part of the run but is removed with it, because the replaced
            // range starts at i.
            var plus = w[i].ToLowerInvariant().Trim(edge) == "plus";
            var run = DigitRun(w, plus ? i + 1 : i);
            if (run == null) { i++; continue; }
            string format = PhoneFormat(run.Digits, plus);
            // A run that is no phone number is still kept as digits when it was all spoken and
            // long enough: six digits, or four if double or triple appeared, so "one double two
            // three" gives "1223". Runs containing written digits must match a phone shape.
            if (format == null && run.SpokenOnly && run.Digits.Length >= (run.Repeated ? 4 : 6))
                format = run.Digits;
            // A rejected run is skipped whole, so no shorter run starting inside it is tried; its
            // words are left for NumberWordsAsDigits.
            if (format == null) { i = run.End; continue; }
            // Punctuation at the end of the run's last word ("eight." leaves ".") is carried onto
            // the placeholder so the sentence keeps its ending.
            var last = w[run.End - 1];
            var j = last.Length;
            while (j > 0 && ",.?!;:".Contains(last[j - 1])) j--;
            var trailing = last[j..];
            // When the run covers the entire text, that trailing punctuation is dropped and only
            // the bare token remains.
            var whole = i == 0 && run.End == w.Count;
            // Tokens are numbered from the table size, so they appear as [[N1]], [[N2]] in text
            // order and never overwrite one another within a call.
            var token = "[[N" + (table.Count + 1) + "]]";
            table[token] = format;
            // Example: "call oh four one two three four five six seven eight." becomes "call
            // [[N1]]." with [[N1]] mapped to "0412 345 678".
            w.RemoveRange(i, run.End - i);
            w.Insert(i, token + (whole ? "" : trailing));
            i++;
        }
        // NumberWordsAsDigits runs first so that Times, Money and Ratios see digits rather than
        // number words.
        return (Ratios(Money(Times(NumberWordsAsDigits(string.Join(" ", w))))), table);
    }

    static string Money(string text)
    {
        // In these replacements $$ is a literal dollar sign and $1 the amount, so "$20 USD"
        // becomes "US$20", "1.5 million Australian dollars" becomes "A$1.5 million" and "5k AUD"
        // becomes "A$5k"; rules apply in order, each to the previous result.
        var rules = new[]
        {
            (@"\$(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) USD\b", "US$$$1"),
            (@"\$(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) AUD\b", "A$$$1"),
            (@"(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) (?:US|U\.S\.|American) dollars?\b", "US$$$1"),
            (@"(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) USD\b", "US$$$1"),
            (@"(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) (?:Aussie|Australian|AU) dollars?\b", "A$$$1"),
            (@"(\d[\d,]*(?:\.\d+)?(?:k| thousand| million| billion)?) AUD\b", "A$$$1"),
        };
        // The lookbehind added to every pattern stops a match from starting mid-number or right
        // after a capital letter or $, so in "1,500 AUD" only the whole "1,500" can match.
        return rules.Aggregate(text,
            (t, r) => Util.Swap(t, @"(?<![A-Z$\d.,])" + r.Item1, r.Item2,
                Util.IC));
    }

    /// <summary>
    /// Two passes add the colon to clock times: "7.30 pm" and "10.45am" become "7:30 pm" and "10:45
    /// am", then "7 30pm" becomes "7:30 pm". The second pattern accepts only hours 1–12, optionally
    /// zero-padded, and minutes 00–59.
    /// </summary>
    static string Times(string text) =>
        Util.Swap(Util.Swap(text, @"\b(\d{1,2})\.(\d{2}) ?(am|pm|a\.m\.|p\.m\.)", "$1:$2 $3",
                  Util.IC),
            @"\b(1[0-2]|0?[1-9]) ([0-5]\d) ?(am|pm|a\.m\.|p\.m\.)", "$1:$2 $3",
            Util.IC);

    static readonly Regex ratioWord = new(@"\b(?:ratios?|aspect)\b",
        Util.IC);
    /// <summary>
    /// The look-arounds reject a pair that sits inside a longer number or next to a colon, so "2.35
    /// to 1" matches whole and never as "35 to 1".
    /// </summary>
    static readonly Regex ratioPair = new(
        @"(?<![\d.:])(\d+(?:\.\d+)?) to (\d+(?:\.\d+)?)(?![\d.]\d|:)", RegexOptions.CultureInvariant);
    /// <summary>
    /// A sentence is a run of characters up to . ? ! or a line break, plus any trailing
    /// terminators; a period followed by a digit does not end it, so "2.35" stays in one sentence.
    /// </summary>
    static readonly Regex sentence = new(@"(?:[^.?!\n]|\.(?=\d))+[.?!]*", RegexOptions.CultureInvariant);

    // Only sentences that speak of a ratio or aspect turn "16 to 9" into 16:9.
    static string Ratios(string text)
    {
        if (!ratioWord.IsMatch(text)) return text;
        var result = text;
        // Sentences are found on the original text and rewritten from last to first, so each
        // shortening replacement leaves the indexes of earlier sentences valid. "The aspect ratio
        // is 16 to 9." gives "16:9", while "Drive 5 to 10 km." in another sentence is untouched.
        foreach (Match s in sentence.Matches(text).Reverse())
            if (ratioWord.IsMatch(s.Value))
                result = result[..s.Index]
                       + ratioPair.Replace(result.Substring(s.Index, s.Length), "$1:$2")
                       + result[(s.Index + s.Length)..];
        return result;
    }

    /// <summary>
    /// "oh" reads as zero, as in read-out phone numbers.
    /// </summary>
    static readonly Dictionary<string, string> digitWords = new()
    {
        ["oh"] = "0", ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4",
        ["five"] = "5", ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9",
    };

    /// <summary>
    /// Punctuation that may cling to either end of a word; Core, Lead and Tail trim or keep exactly
    /// these characters.
    /// </summary>
    static readonly char[] edge = ",.?!;:".ToCharArray();

    /// <summary>
    /// Two to nine only: "one" goes through UnitOrOne and the range rule in NumberLine, and "zero"
    /// is never turned into a cardinal.
    /// </summary>
    static readonly Dictionary<string, int> unitWords = new()
    {
        ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
    };

    static readonly Dictionary<string, int> teenWords = new()
    {
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14,
        ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
    };

    static readonly Dictionary<string, int> tensWords = new()
    {
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    /// <summary>
    /// Used only by IsNumberish, so a number word beside "hundred" or "grand" counts as linked to
    /// another number and stays a word.
    /// </summary>
    static readonly HashSet<string> bigWords =
        new() { "hundred", "thousand", "million", "billion", "grand", "k" };

    static readonly HashSet<string> timeCues =
        new() { "at", "by", "around", "till", "until", "til", "from", "before", "after", "about" };

    /// <summary>
    /// Minute words accepted right after a spoken hour; twenty to fifty may take one following unit
    /// word.
    /// </summary>
    static readonly Dictionary<string, int> minuteWords = new()
    {
        ["ten"] = 10, ["fifteen"] = 15, ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
    };

    /// <summary>
    /// Keeps the words in "high five", "cloud nine", "catch twenty two" and "five o'clock".
    /// </summary>
    static readonly HashSet<string> keepBefore = new() { "high", "cloud", "catch" };
    static readonly HashSet<string> keepAfter = new() { "o'clock" };

    static readonly Dictionary<string, int> unitOrdinals = new()
    {
        ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5,
        ["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9,
    };

    static readonly Dictionary<string, int> teenOrdinals = new()
    {
        ["tenth"] = 10, ["eleventh"] = 11, ["twelfth"] = 12, ["thirteenth"] = 13, ["fourteenth"] = 14,
        ["fifteenth"] = 15, ["sixteenth"] = 16, ["seventeenth"] = 17, ["eighteenth"] = 18, ["nineteenth"] = 19,
    };

    static readonly Dictionary<string, int> tensOrdinals = new()
    {
        ["twentieth"] = 20, ["thirtieth"] = 30, ["fortieth"] = 40, ["fiftieth"] = 50,
        ["sixtieth"] = 60, ["seventieth"] = 70, ["eightieth"] = 80, ["ninetieth"] = 90,
    };

    static readonly HashSet<string> months = new()
    {
        "january", "february", "march", "april", "may", "june", "july", "august", "september",
        "october", "november", "december", "jan", "feb", "mar", "apr", "jun", "jul", "aug",
        "sep", "sept", "oct", "nov", "dec",
    };

    /// <summary>
    /// A word before an ordinal that makes it read as a fraction, as in "a third" or "an eighth".
    /// </summary>
    static readonly HashSet<string> fractionCues = new()
    {
        "a", "an", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
    };

    static string Core(string w) => w.ToLowerInvariant().Trim(edge);
    /// <summary>
    /// True for a cardinal number word or any token starting with a digit, including converted ones
    /// such as "22nd"; "oh" and ordinal words do not count.
    /// </summary>
    static bool IsNumberish(string w)
    {
        var low = Core(w);
        return unitWords.ContainsKey(low) || teenWords.ContainsKey(low) || tensWords.ContainsKey(low)
            || low == "one" || low == "zero" || bigWords.Contains(low)
            || low.Length > 0 && char.IsDigit(low[0]);
    }

    /// <summary>
    /// A word with no trailing punctuation runs on into the next one; an empty token counts as not
    /// joined.
    /// </summary>
    static bool Joined(string w) => w.Length > 0 && !",.?!;:".Contains(w[^1]);
    static int? UnitOrOne(string c) => c == "one" ? 1 : Get(unitWords, c);
    static int? Get(Dictionary<string, int> d, string k) => d.TryGetValue(k, out var v) ? v : null;

    /// <summary>
    /// Reads a cardinal from 2 to 99 at i and returns it with the index after the words used; "one"
    /// or "zero" alone gives null.
    /// </summary>
    static (int Value, int End)? WordValue(List<string> w, int i)
    {
        var a = Core(w[i]);
        int v;
        if (Get(unitWords, a) is { } u) v = u;
        else if (Get(teenWords, a) is { } t) v = t;
        else if (Get(tensWords, a) is { } tens)
        {
            // "twenty one" as two words, unless punctuation parts them
            if (Joined(w[i]) && i + 1 < w.Count
                && UnitOrOne(Core(w[i + 1])) is { } unit) return (tens + unit, i + 2);
            return (tens, i + 1);
        }
        else
        {
            // A hyphenated token like "forty-five" is one word worth 45; any other unknown word
            // gives null.
            var parts = a.Split('-');
            if (parts.Length == 2 && Get(tensWords, parts[0]) is { } tv
                && UnitOrOne(parts[1]) is { } u2) return (tv + u2, i + 1);
            return null;
        }
        return (v, i + 1);
    }

    static bool IsEdge(char ch) => edge.Contains(ch);
    static string Lead(string w) => new(w.TakeWhile(IsEdge).ToArray());
    static string Tail(string w) => new(w.Reverse().TakeWhile(IsEdge).Reverse().ToArray());
    /// <summary>
    /// Replaces a word's core while keeping its edge punctuation, e.g. "nine," with "9" gives "9,".
    /// </summary>
    static string SwapCore(string w, string replacement) => Lead(w) + replacement + Tail(w);

    /// <summary>
    /// 11, 12 and 13 (also 111, 212) take "th"; otherwise the last digit picks the suffix, so 22
    /// gives "nd" and 103 gives "rd".
    /// </summary>
    public static string OrdinalSuffix(int n) => (n % 100) is >= 11 and <= 13 ? "th"
        : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };

    /// <summary>
    /// Returns null when w[i] starts no ordinal, so NumberLine tries its other rules; otherwise
    /// returns the index to resume at, either past the words left as they are or just past the
    /// single token that replaced them.
    /// </summary>
    static int? Ordinal(List<string> w, int i)
    {
        var a = Core(w[i]);
        int? value = null;
        var end = i + 1;
        var parts = a.Split('-');
        // Three forms are read: one word ("ninth", "twentieth"), a hyphenated word
        // ("twenty-second"), or a tens word and an ordinal with no punctuation between ("twenty
        // second"). A tens word with no ordinal after it yields no value.
        if ((Get(unitOrdinals, a) ?? Get(teenOrdinals, a) ?? Get(tensOrdinals, a)) is { } plainOrd) value = plainOrd;
        else if (parts.Length == 2 && Get(tensWords, parts[0]) is { } tv
            && Get(unitOrdinals, parts[1]) is { } uv) value = tv + uv;
        else if (Get(tensWords, a) is { } tens)
        {
            if (Joined(w[i]) && i + 1 < w.Count && Get(unitOrdinals, Core(w[i + 1])) is { } ov)
            {
                value = tens + ov;
                end = i + 2;
            }
        }
        if (value is not int v) return null;
        var previous = i > 0 ? w[i - 1] : "";
        var before = Core(previous);
        // a capitalised word inside a sentence is taken for part of a name
        if (i > 0 && !(previous.Length > 0 && ".?!".Contains(previous[^1]))
            && w[i].Length > 0 && char.IsUpper(w[i][0])) return end;
        // These rules apply only to a single plain word: "first" and "second" stay words unless a
        // month is beside them ("March second" and "second of March" give 2nd), and "a third"
        // stays a fraction.
        if (end == i + 1 && parts.Length == 1)
        {
            var nextW = i + 1 < w.Count ? Core(w[i + 1]) : "";
            var twoAhead = i + 2 < w.Count ? Core(w[i + 2]) : "";
            var month = months.Contains(before) || nextW == "of" && months.Contains(twoAhead);
            if (v <= 2 && !month) return end;
            if (fractionCues.Contains(before) && !month) return end;
        }
        // If "first" or "second" appears in the four words before, the ordinal stays a word too,
        // so in "first, second and third" all three remain words.
        for (var back = Math.Max(0, i - 4); back < i; back++)
        {
            var earlier = Core(w[back]);
            if (earlier is "first" or "second") return end;
        }
        // Leading punctuation of the first word and trailing punctuation of the last are kept:
        // "twenty second," becomes "22nd,".
        var ordinal = Lead(w[i]) + v + OrdinalSuffix(v) + Tail(w[end - 1]);
        w.RemoveRange(i, end - i);
        w.Insert(i, ordinal);
        return i + 1;
    }

    // "twenty two" becomes 22 and "twenty second" 22nd, but "first" and "a second" stay words
    public static string NumberWordsAsDigits(string text) =>
        string.Join("\n", text.Split('\n').Select(NumberLine));

    static string NumberLine(string line)
    {
        // Walks the line's words once from left to right, editing the list in place; each branch
        // sets i past whatever it consumed or replaced, so new tokens are not looked at again.
        var w = line.Split(' ').ToList();
        var i = 0;
        while (i < w.Count)
        {
            var a = Core(w[i]);
            var before = i > 0 ? Core(w[i - 1]) : "";
            // Ordinals are tried first because Ordinal also claims a tens word followed by an
            // ordinal, such as "twenty" in "twenty second", before WordValue could read it as a
            // cardinal.
            if (Ordinal(w, i) is { } consumedTo) { i = consumedTo; continue; }
            if (a == "one")
            {
                // "one" stays a word unless it sits in a range such as "one or two"
                var both = i + 2 < w.Count && Core(w[i + 1]) is "or" or "to"
                    && IsNumberish(w[i + 2]);
                // Example: "one or two" gives "1 or 2" and "two or one" gives "2 or 1", while "one
                // of them" keeps its word.
                var ahead = i > 1 && before is "or" or "to" && IsNumberish(w[i - 2]);
                if (both || ahead) w[i] = SwapCore(w[i], "1");
                i++;
                continue;
            }
            // "two-seater" and "twenty-something", but not "twenty-two"
            var hy = a.Split('-');
            // Example: "two-seater" gives "2-seater" and "twenty-something" gives "20-something";
            // the right part must be letters only and not a unit or tens word, so "twenty-two" is
            // left for WordValue.
            if (hy.Length == 2
                && (Get(unitWords, hy[0]) ?? Get(teenWords, hy[0]) ?? Get(tensWords, hy[0])) is { } left
                && !unitWords.ContainsKey(hy[1]) && !tensWords.ContainsKey(hy[1])
                && hy[1] is not ("one" or "zero") && hy[1].Length > 0
                && hy[1].All(char.IsLetter))
            {
                w[i] = SwapCore(w[i], $"{left}-{hy[1]}");
                i++;
                continue;
            }
            if (WordValue(w, i) is not (int v, int end)) { i++; continue; }
            // A number word stays a word when the word before or after is also numeric with no
            // punctuation between, as in "three hundred"; a comma breaks the link, so "three,
            // four" becomes "3, 4".
            var joined = i > 0 && Joined(w[i - 1]) && IsNumberish(w[i - 1]);
            var after = end < w.Count ? Core(w[end]) : "";
            var joinedAfter = end < w.Count && Joined(w[end - 1]) && IsNumberish(w[end]);
            // A clock time needs an hour of at most 12 after a time cue, directly followed by a
            // minute word: "at seven thirty five" gives "at 7:35" and "by nine ten" gives "by
            // 9:10".
            if (!joined && joinedAfter && v <= 12 && end == i + 1 && timeCues.Contains(before)
                && minuteWords.TryGetValue(after, out var minutes))
            {
                var j = end + 1;
                if (minutes >= 20 && Joined(w[end]) && j < w.Count
                    && Get(unitWords, Core(w[j])) is { } tail)
                {
                    minutes += tail;
                    j += 1;
                }
                // Trailing punctuation of the last minute word ("thirty.") moves onto the clock
                // time.
                var clock = Lead(w[i]) + $"{v}:{minutes:00}" + Tail(w[j - 1]);
                w.RemoveRange(i, j - i);
                w.Insert(i, clock);
                i++;
                continue;
            }
            // i = end steps over both words of a pair left as words, such as "twenty two" in
            // "catch twenty two".
            if (joined || joinedAfter || keepBefore.Contains(before) || keepAfter.Contains(after))
            { i = end; continue; }
            // Example: "twenty two people" becomes "22 people" and "nine." becomes "9.".
            var replacement = Lead(w[i]) + v + Tail(w[end - 1]);
            w.RemoveRange(i, end - i);
            w.Insert(i, replacement);
            i++;
        }
        return string.Join(" ", w);
    }
}

/// <summary>Spots an edit that doesn't sound like a correction of what was heard.</summary>
public static class ReplyCheck
{
    /// <summary>
    /// Indexed by value, so numberNames[7] is "seven"; only 0 to 20 are covered.
    /// </summary>
    static readonly string[] numberNames =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
        "eighteen", "nineteen", "twenty",
    };

    /// <summary>
    /// Lower-cases, splits on whitespace and strips punctuation and symbol characters from both
    /// ends of each word, keeping inner ones such as the apostrophe in "don't"; words left empty
    /// are dropped, so "Hello, world!" gives hello and world.
    /// </summary>
    static List<string> SpokenWords(string text) =>
        text.ToLowerInvariant()
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().Trim(w.Where(c => char.IsPunctuation(c) || char.IsSymbol(c)).Distinct().ToArray()))
            .Where(w => w.Length > 0)
            .ToList();

    // counts reply words that were not heard, letting a digit stand for its spelled-out word
    public static (int Count, int Total) AddedWords(string reply, string heard,
                                                    ISet<string> allowed = null)
    {
        // Heard words form a set, so repeats in heard don't matter, while every occurrence in the
        // reply is counted.
        var said = SpokenWords(heard).ToHashSet();
        var words = SpokenWords(reply);
        // A reply word is not counted when it was heard, is in allowed (null allows nothing
        // extra), or is a plain integer 0–20 whose spelled name was heard: heard "seven" and reply
        // "7" adds nothing.
        var count = words.Count(w => !said.Contains(w) && !(allowed?.Contains(w) ?? false)
            && !(int.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                 && n < numberNames.Length && said.Contains(numberNames[n])));
        return (count, words.Count);
    }

    /// <summary>Why an edit is suspect, or nothing if it looks a plausible correction.</summary>
    public static string Problem(string reply, string sent, IEnumerable<string> held,
                                 ISet<string> allowed = null)
    {
        // The checks run in order and the first one that fires names the problem.
        var (added, total) = AddedWords(reply, sent, allowed);
        if (total == 0) return "the AI sent nothing back";
        // Each held string found in sent must still be in reply, compared as exact, case-sensitive
        // substrings of the raw text.
        if (held.Any(h => sent.Contains(h) && !reply.Contains(h))) return "the AI left out a number or snippet";
        // Added words are flagged only when there are at least five and they exceed 12% of the
        // reply: 5 of 40 (12.5%) is flagged, 5 of 50 (10%) is not.
        if (added >= 5 && (double)added / total > 0.12) return "the AI added words";
        var heard = SpokenWords(sent).Count;
        // The reply must have at least five more words than sent and over 1.3 times as many, so
        // with 20 words sent it takes 27 or more.
        if (total >= heard + 5 && total > heard * 1.3) return "the AI said it twice";
        // null means the reply passed every check.
        return null;
    }
}
