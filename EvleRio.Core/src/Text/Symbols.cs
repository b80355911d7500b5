using System.Linq;
using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Spoken symbols and spoken punctuation: "at sign", "underscore", "question mark",
/// "slash", "hash tag", "ninety percent".
///
/// Every symbol name has a placement rule that decides how it attaches:
///   - Both:     joined to the words on both sides: "snake underscore case" -> "snake_case"
///   - Next:     joined to the word after it:       "open bracket one"      -> "(one"
///   - Previous: joined to the word before it:      "done question mark"    -> "done?"
///   - Spaced:   replaced where it stands
///
/// "plus" after a number is a floor ("ten plus years" -> "10+ years") unless what
/// follows is being added on: "five plus tax".
/// </summary>
public static class Symbols
{
    private enum Fit { Both, Next, Previous, Spaced }

    /// <summary>
    /// Entries run in this order, each on the output of the ones before it. Spoken names are regex
    /// source, so "(?:...)" groups and "?" keep their regex meaning.
    /// </summary>
    private static readonly (string Spoken, string Symbol, Fit Fit)[] table =
    {
        ("back ?slash",  "\\", Fit.Both),      // "backslash" or "back slash"
        ("underscore",   "_",  Fit.Both),
        ("hyphen",       "-",  Fit.Both),
        ("at (?:sign|symbol)", "@",  Fit.Both),
        ("(?:hash|number) (?:sign|symbol)", "#",  Fit.Next),
        ("dollar (?:sign|symbol)",      "$",  Fit.Next),
        ("pound (?:sign|symbol)",       "£",  Fit.Next),
        ("euro (?:sign|symbol)",        "€",  Fit.Next),
        ("open (?:bracket|paren|parenthesis)", "(",  Fit.Next),
        ("open square bracket",         "[",  Fit.Next),
        ("open curly (?:bracket|brace)","{",  Fit.Next),
        ("open (?:quote|quotes)",       "\"", Fit.Next),
        ("(?<!the )(?<!a )(?<!my )(?<!your )(?<!semi )colon", ":",  Fit.Previous),
        ("semi ?colon",                 ";",  Fit.Previous),
        ("question mark",               "?",  Fit.Previous),
        ("exclamation (?:mark|point)",  "!",  Fit.Previous),
        ("percent (?:sign|symbol)",     "%",  Fit.Previous),
        ("close (?:bracket|paren|parenthesis)", ")",  Fit.Previous),
        ("close square bracket",        "]",  Fit.Previous),
        ("close curly (?:bracket|brace)","}", Fit.Previous),
        ("(?:close|end) (?:quote|quotes)", "\"", Fit.Previous),
        ("degree (?:sign|symbol)",      "°",  Fit.Previous),
        ("dot dot dot",                 "...",Fit.Previous),
        ("ampersand",                   "&",  Fit.Spaced),
        ("plus (?:sign|symbol)",        "+",  Fit.Spaced),   // "plus" alone stays a word
        ("equals? (?:sign|symbol)",     "=",  Fit.Spaced),
        ("minus (?:sign|symbol)",       "-",  Fit.Spaced),
        ("asterisk",                   "*",  Fit.Spaced),
        ("tilde",                      "~",  Fit.Spaced),
        ("backtick",                    "`",  Fit.Spaced),
        ("(?:pipe|vertical bar) (?:sign|symbol|character)", "|", Fit.Spaced), // bare "pipe" is a word
        ("caret",                       "^",  Fit.Spaced),
        ("less than (?:sign|symbol)",   "<",  Fit.Spaced),
        ("greater than (?:sign|symbol)",">",  Fit.Spaced),
    };

    // A word before the symbol's name that says the symbol itself is meant:
    // "type underscore" -> "type _".
    private const string naming = @"say|said|saying|press|pressing|hit|type|typing|use|using|add|put|the|an?";

    // After "plus", these are added on rather than counted from:
    // "five plus tax", "two plus two".
    private const string notAFloor = @"gst|tax|taxes|vat|shipping|postage|delivery|bonus|bonuses|fee|fees|expenses|super|commission|my|your|his|her|their|our|the|this|that|these|those|\d+|one|two|three|four|five|six|seven|eight|nine|ten";

    // A number word before one of numberWords makes a compound, which Floors leaves as spoken.
    private const string spelled = @"one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|\w+teen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred";

    /// <summary>
    /// Only these words become digits in Floors. "twenty plus" is handled, but a word like "eleven"
    /// before "plus" stays as spoken, and so does a compound: "three hundred plus".
    /// </summary>
    private static readonly Dictionary<string, string> numberWords = new()
    {
        ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5",
        ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["ten"] = "10",
        ["twenty"] = "20", ["thirty"] = "30", ["forty"] = "40", ["fifty"] = "50",
        ["hundred"] = "100",
    };

    public static string Fix(string text)
    {
        var s = text;
        foreach (var (spoken, symbol, fit) in table)
        {
            // Spaces in the regex source become "[ -]", so "back ?slash" matches "back slash",
            // "back-slash" and "backslash".
            var name = spoken.Replace(" ", "[ -]"); // "at sign" or "at-sign"
            // A "$" would start a substitution in a replacement template, so "$$" is needed to
            // write it literally.
            var sub = Util.Literal(symbol);

            // After a naming word, the symbol stands alone, but only when the name ends the
            // clause: "type underscore." -> "type _.". Names starting with "open" never take this
            // form.
            if (!name.StartsWith("open"))
                s = Util.Swap(s, $@"\b({naming})\s+{name}\b(?=[,.]?(\s|$))",
                              "$1 " + sub);

            // Commas around the name are dropped: "snake, underscore case" -> "snake_case".
            // Previous also attaches after ")", "]", "}", quotes and "%", and swallows one
            // trailing comma or period: "done question mark." -> "done?".
            s = fit switch
            {
                Fit.Both     => Util.Swap(s, @"(?<=\w),?\s+" + name + @"\b,?\s*(?=[\w.])", sub),
                Fit.Next     => Util.Swap(s, @"\b" + name + @"\b,?\s*(?=[\w])", sub),
                Fit.Previous => Util.Swap(s, @"(?<=[\w)\]}""'%]),?\s*\b" + name + @"\b[,.]?", sub),
                _ => s,
            };
            // Any name still left becomes its symbol in place, with its spaces kept. This covers
            // Spaced names and names with nothing to attach to.
            s = Util.Swap(s, @"\b" + name + @"\b", sub);
        }

        // "name at sign" straight before an address: collapse the email shape.
        s = Util.Swap(s, @"(?<=\w),?\s+at[ -]sign(?=\w+\.\w)", "@");

        // "and slash or", paths and commands.
        s = FixSlashes(s);

        // "hash tag flu" -> "#flu", but after an article or "add" it is the word: "a hashtag flu".
        s = Util.Swap(s, @"\b(?<!#)hash ?tag,?\s+(?=[a-z0-9])", "#");
        // This runs after the "hash tag" join, so "a hash tag flu" first becomes "a #flu" and then
        // turns back into "a hashtag flu".
        s = Util.Swap(s, @"\b(a|an|the|this|that|your|my|each|one|add|another)\s+#(\w+)",
                      "$1 hashtag $2");

        // "dot" joins only before a TLD or a file type.
        s = Util.Swap(s, @"(?<=\w),?\s+dot\s+(com|net|org|io|ai|co|au|md|html|css|js|ts|tsx|swift|py|json|txt|pdf|png|jpg|csv|mp4)\b",
                      ".$1");
        s = Util.Swap(s, @"(?<=\.(?:com|net|org)),?\s+dot\s+au\b", ".au");
        // "dash dash verbose" -> "--verbose". The join only happens before a letter.
        s = Util.Swap(s, @"\bdash dash\s+(?=[a-z])", "--");

        // "90 percent" -> "90%"; after a word, "percent" stays.
        s = Util.Swap(s, @"(?<=\d)\s+percent\b", "%");

        // Floors runs last, after "percent" has already become "%".
        s = Floors(s);

        return s;
    }

    // A slash after one of these is the verb: "to slash costs".
    private static readonly HashSet<string> verb =
        new(("to will would can could should must might gonna wanna").Split(' '));
    // Words that introduce a command: "run slash help" -> "run /help".
    private static readonly HashSet<string> lead =
        new(("run then use using type try hit press call enter say said saying the a an").Split(' '));

    // Small words after the slash keep their space: "this slash or that".
    private static readonly HashSet<string> stop =
        new(("or and key is to in on at the a then when but not with for").Split(' '));

    /// <summary>
    /// A spoken "slash" becomes "/" unless the word before it makes it a verb. At the
    /// start of a sentence or after a command word it opens a command ("run /help");
    /// between two words it joins them ("input/output").
    /// </summary>
    private static string FixSlashes(string text)
    {
        // "and slash or" and "forward slash" are settled before the loop, so the loop only ever
        // sees a bare "slash".
        var s = Util.Swap(Util.Swap(text, @"\band,?\s+slash,?\s+or\b", "and/or"),
                          @"\bforward slash\b", "slash");
        // Matches are handled last to first, so rebuilding s never moves the index of an earlier
        // match. "slash command" and "slash commands" stay as words.
        foreach (var m in Regex.Matches(s, @"\bslash\b(?!\s+commands?\b)", Util.IC).Cast<Match>().Reverse().ToList())
        {
            var before = s[..m.Index];
            var after = s[(m.Index + m.Length)..];
            // A null separator array splits on whitespace. When there is no word before or after,
            // the result is "".
            var prev = before.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.ToLowerInvariant() ?? "";
            var next = after.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() ?? "";

            var prevWord = Util.TrimPunct(prev);
            var nextWord = Util.TrimPunct(next);
            // closed is true at the start of the text or after a word ending in ".", "!", "?" or
            // ":". It tests the word before its punctuation is trimmed.
            var closed = prev.Length == 0 || ".!?:".Contains(prev[^1]);

            if (verb.Contains(prevWord)) continue;

            // The slash joins only when a space follows, the next word starts with a letter or
            // digit, and that word is not a stop word: "input slash output" -> "input/output".
            var joins = after.StartsWith(' ')
                        && nextWord.Length > 0 && char.IsLetterOrDigit(nextWord[0])
                        && !stop.Contains(nextWord);
            var trimmedBefore = Util.Swap(before, @"[,\s]+$", "");
            var trimmedAfter = Util.Swap(after, @"^,?\s+", "");

            // In command position the space before is kept: "run slash help" -> "run /help".
            // Without a join both spaces stay: "this slash or that" -> "this / or that".
            if (closed || lead.Contains(prevWord))
                s = before + "/" + (joins ? trimmedAfter : after);
            else if (joins)
                s = trimmedBefore + "/" + trimmedAfter;
            else
                s = before + "/" + after;
        }
        return s;
    }

    /// <summary>
    /// A number followed by "plus" is a floor, "10+", unless the next word is added on
    /// or is another number: "five plus tax", "two plus two".
    /// </summary>
    private static string Floors(string text)
    {
        // The number may carry commas, periods and a k or m: "10k plus" -> "10k+". The lookbehind
        // stops a digit inside a token such as "v2" from starting a match. "plus" must be followed
        // by a space, punctuation or the end of the text.
        var s = Util.Swap(text,
            @"(?<![\w.,])(\d[\d,.]*[km]?)\s+plus\b"
            + @"(?!\s+(?:" + notAFloor + @")\b)"
            + @"(?=[\s.,?!]|$)",
            "$1+");
        // Spelled numbers need a word after "plus": "ten plus years" -> "10+ years", while a
        // sentence ending in "ten plus" stays unchanged.
        foreach (var (word, digit) in numberWords)
            s = Util.Swap(s,
                $@"(?<!\b(?:{spelled})[ -])\b{word}\s+plus\b"
                + $@"(?!\s+(?:{notAFloor})\b)"
                + @"(?=\s+\w)",
                digit + "+");
        return s;
    }
}
