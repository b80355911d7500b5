using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Texter ("chat") style: comma handling and sentence joining, applied line
/// by line.
/// </summary>
public static class Chat
{
    /// <summary>
    /// Matches a single period after a non-digit and followed by whitespace, so "..." and "2. Next"
    /// keep theirs. Group 1 is the next token with its punctuation.
    /// </summary>
    private static readonly Regex sentenceEnd = new(@"(?<![.\d])\.(?!\.)\s+(\S+)");

    /// <summary>
    /// Style dictated text as a chat message. The first word is only
    /// lower-cased when the recipient register is "Personal".
    /// </summary>
    public static string Style(string text, Person? person, NameBook names,
                               Func<bool>? coin = null)
    {
        coin ??= () => Random.Shared.Next(2) == 0;

        var lines = text.Split('\n').Select(line =>
        {
            // ma'am becomes man
            var o = Util.Swap(line, @"\bma'am\b", "man", Util.IC);
            // Runs after the ma'am swap so that a bare "man" counts as a filler when commas are
            // weighed below.
            o = DropCommas(o);
            o = JoinSentences(o, names);
            o = Regex.Replace(o, @"\bi\b(?=('m|'ll|'ve|'d)?\b)", "I");
            // trailing period off
            while (o.EndsWith('.') && !o.EndsWith(".."))
            {
                o = o[..^1];
            }
            return Util.TrimSpaces(Regex.Replace(o, " {2,}", " "));
        }).ToList();

        // coin is only consulted for a Personal recipient, so other registers draw no random
        // value.
        if (person?.Register == "Personal" && coin())
        {
            // Blank leading lines are skipped. The index is -1 when every line is empty.
            var i = lines.FindIndex(l => l.Length > 0);
            if (i >= 0)
            {
                lines[i] = LowerFirst(lines[i], names);
            }
        }
        return string.Join("\n", lines);
    }

    // Drop the period between sentences and lower the next word when it is
    // common. "Call me. Tomorrow works" to "Call me tomorrow works"
    internal static string JoinSentences(string line, NameBook names) =>
        sentenceEnd.Replace(line, m => " " + LowerIfCommon(m.Groups[1].Value, names));

    // Lower the first word of the line when it is common
    internal static string LowerFirst(string s, NameBook names)
    {
        var first = s.Split(' ', 2)[0];
        return first.Length == 0 ? s : LowerIfCommon(first, names) + s[first.Length..];
    }

    // Only when the word looks like an ordinary upper-cased word in a chat
    // message, otherwise standing text like "I'll" or names would change
    internal static string LowerIfCommon(string word, NameBook names)
    {
        var core = Util.TrimPunct(word);
        if (core.Length == 0 || !char.IsUpper(core[0]) ||
            core.Skip(1).Any(char.IsUpper) || names.IsName(core))
        {
            return word;
        }
        // Skips leading punctuation so that a quoted "Hello keeps its quote and becomes "hello.
        var i = 0;
        while (i < word.Length && !char.IsLetter(word[i]))
        {
            i++;
        }
        return i < word.Length
            ? word[..i] + char.ToLowerInvariant(core[0]) + word[(i + 1)..]
            : word;
    }

    /// <summary>
    /// Drop commas in a texter, keeping them only in short enumerations that
    /// end in an "and" or "or" part. "message actions, so pick a recipient"
    /// becomes "message actions so pick a recipient", "call mom, and tell her"
    /// and "attention, yeah, surrender" become "call mom and tell her" and
    /// "attention yeah surrender", while "apples, pears, and plums" stays.
    /// </summary>
    internal static string DropCommas(string line)
    {
        static int Count(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        static bool Joiner(string s) =>
            s.ToLowerInvariant().StartsWith("and ") || s.ToLowerInvariant().StartsWith("or ");

        var parts = line.Split(", ");
        if (parts.Length <= 1)
        {
            return line;
        }
        string[] fillers = ["so", "yeah", "like", "well", "okay", "right", "man", "bro", "mate"];
        var b = new System.Text.StringBuilder(parts[0]);
        for (var c = 1; c < parts.Length; c++)
        {
            var p = parts[c];
            var keep = false;
            // A part starting with "and" or "or" always loses the comma before it. Only a short
            // part of up to three words can keep one.
            if (!Joiner(p) && Count(p) <= 3)
            {
                var j = c + 1;
                while (j < parts.Length && !Joiner(parts[j]) && Count(parts[j]) <= 3)
                {
                    j++;
                }
                // Only the closing and/or part up to its first . ? or ! is counted, "and"
                // included. So "and then we left early today", at six words, is too long to end a
                // list.
                var after = j < parts.Length
                    ? new string(parts[j].TakeWhile(ch => !".?!".Contains(ch)).ToArray())
                    : "";
                // A run holding a bare filler part such as "yeah" reads as speech, not as a list.
                var filler = parts[c..j].Any(s => fillers.Contains(s.ToLowerInvariant()));
                keep = j < parts.Length && Joiner(parts[j]) && Count(after) <= 5 && !filler;
            }
            b.Append(keep ? ", " : " ").Append(p);
        }
        return b.ToString();
    }
}
