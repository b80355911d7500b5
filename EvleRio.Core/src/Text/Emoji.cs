/*
 * Turns spoken emoji phrases into numbered placeholders plus a map from each placeholder to its
 * emoji characters. Placeholders flattens the name table into name and character pairs, longest
 * name first, builds one regex per name and rewrites the text match by match, so a phrase replaced
 * by a longer name is no longer there for a shorter one. Keys run upward from firstKey, one per
 * match, so the next unused key after a call is firstKey plus the map's count.
 */
using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Spoken emoji, for example "two laughing emojis" or "thumbs up emoji".
/// Runs before punctuation and quote processing so the unicode characters do
/// not end up in an unspoken or prose quote.
/// </summary>
public static class Emoji
{
    // spoken name to character; longer names are tried first, so "thumbs up"
    // is not eaten by plain "thumb"
    static readonly (string Char, string[] Names)[] spoken =
    [
        ("😂", ["laugh", "laughing", "crying laughing", "laughing crying", "tears of joy", "joy", "lol", "lmao", "haha"]),
        ("🤣", ["rofl", "rolling on the floor", "rolling laughing", "dying laughing"]),
        ("😭", ["cry", "crying", "sob", "sobbing", "bawling"]),
        ("🥹", ["holding back tears", "happy tears", "smiling with tears"]),
        ("🥺", ["pleading", "puppy eyes", "puppy dog eyes"]),
        ("😞", ["sad", "disappointed"]),
        ("😊", ["smile", "smiley", "smiling", "happy", "blush", "blushing"]),
        ("😁", ["grin", "grinning", "big smile", "big grin"]),
        ("😅", ["sweat", "sweat smile", "sweating", "nervous laugh", "awkward laugh"]),
        ("😬", ["grimace", "grimacing", "yikes", "awkward"]),
        ("😉", ["wink", "winking"]),
        ("😏", ["smirk", "smirking"]),
        ("🙃", ["upside down", "upside down smile"]),
        ("🙄", ["eye roll", "eyeroll", "rolling eyes", "roll eyes"]),
        ("😍", ["heart eyes", "heart eye", "love eyes"]),
        ("😘", ["kiss", "kissing", "blowing a kiss"]),
        ("🤗", ["hug", "hugging", "hugs"]),
        ("🤔", ["thinking", "think", "hmm"]),
        ("🤯", ["mind blown", "exploding head", "head exploding"]),
        ("😮", ["shocked", "shock", "surprised", "wow"]),
        ("😱", ["scream", "screaming", "horrified"]),
        ("😎", ["cool", "sunglasses", "sunglass"]),
        ("🤓", ["nerd", "nerdy"]),
        ("😴", ["sleep", "sleeping", "sleepy", "tired"]),
        ("🤢", ["sick", "nauseous", "vomit"]),
        ("😠", ["angry", "mad"]),
        ("😡", ["rage", "furious", "red angry"]),
        ("😈", ["devil", "smiling devil", "evil"]),
        ("😇", ["angel", "halo", "innocent"]),
        ("🤑", ["money face", "money mouth"]),
        ("🫡", ["salute", "saluting"]),
        ("🫠", ["melting", "melt"]),
        ("💀", ["skull", "dead", "dying"]),
        ("🤦", ["facepalm", "face palm"]),
        ("🤷", ["shrug", "shrugging"]),
        ("❤\uFE0F", ["heart", "love", "red heart", "love heart"]),
        ("💔", ["broken heart", "heartbreak"]),
        ("🫶", ["heart hands"]),
        ("👍", ["thumbs up", "thumb up", "thumbs", "thumb", "like"]),
        ("👎", ["thumbs down", "thumb down"]),
        ("🙏", ["pray", "prayer", "praying", "praying hands", "thank you", "thanks", "please"]),
        ("👏", ["clap", "clapping", "applause"]),
        ("🙌", ["raised hands", "hands up", "raising hands", "praise"]),
        ("💪", ["muscle", "flex", "flexing", "strong", "bicep", "biceps"]),
        ("👌", ["ok", "okay", "ok hand", "okay hand", "perfect"]),
        ("👋", ["wave", "waving", "hi", "hello", "bye"]),
        ("🤝", ["handshake", "shake hands", "deal"]),
        ("✌\uFE0F", ["peace", "peace sign", "victory"]),
        ("🤞", ["fingers crossed", "crossed fingers"]),
        ("👀", ["eyes", "eye", "looking"]),
        ("👉", ["point right", "pointing right", "finger point"]),
        ("👇", ["point down", "pointing down"]),
        ("☝\uFE0F", ["point up", "pointing up"]),
        ("🔥", ["fire", "flame", "lit"]),
        ("💯", ["hundred", "one hundred", "100", "a hundred"]),
        ("🎉", ["party", "celebration", "celebrate", "tada", "party popper", "confetti"]),
        ("🥳", ["party face", "partying"]),
        ("🥂", ["cheers", "champagne", "toast"]),
        ("✨", ["sparkle", "sparkles", "sparkly"]),
        ("⭐", ["star"]),
        ("🚀", ["rocket", "rocket ship"]),
        ("📈", ["chart", "chart up", "graph", "trending up", "stonks"]),
        ("💰", ["money", "money bag", "cash", "bag"]),
        ("🐐", ["goat"]),
        ("🚩", ["red flag"]),
        ("✅", ["tick", "check", "check mark", "checkmark", "green tick"]),
        ("❌", ["cross", "x", "red cross", "red x"]),
        ("⚠\uFE0F", ["warning"]),
        ("☕", ["coffee"]),
    ];

    /// <summary>
    /// The count group in the pattern only matches these four spellings, and each lower-cases to a
    /// key here, so a matched count always resolves to two or three.
    /// </summary>
    static readonly Dictionary<string, int> counts = new()
    {
        ["two"] = 2, ["2"] = 2, ["three"] = 3, ["3"] = 3,
    };

    /// <summary>
    /// Replaces "[two] [word] emojis" with placeholders, returning the
    /// placeholder map. A number plus name only counts when "emoji" or
    /// "emoticon" follows, so "two laughing people" is safe.
    /// </summary>
    public static (string Text, Dictionary<string, string> Map) Placeholders(string text, int firstKey)
    {
        var map = new Dictionary<string, string>();
        // Every pattern below needs "emoji" or "emoticon", so text without either cannot match and
        // comes back unchanged with an empty map.
        if (!Regex.IsMatch(text, "emoji|emoticon", Util.IC))
        {
            return (text, map);
        }

        var t = text;
        var key = firstKey;
        // Sorting by length puts "thumbs up" (9 characters) ahead of "thumbs" and "thumb"; equal
        // lengths keep table order because OrderByDescending is stable.
        var list = spoken
            .SelectMany(e => e.Names.Select(name => (Name: name, e.Char)))
            .OrderByDescending(x => x.Name.Length)
            .ToList();

        foreach (var (name, e) in list)
        {
            // Words of a name are joined by runs of whitespace or hyphens, so "upside down" also
            // matches "upside-down".
            var phrase = string.Join(@"[\s-]+", name.Split(' ').Select(Regex.Escape));
            // The match swallows a leading comma or spaces, an optional count, an optional "face",
            // a plural or 's ending and one trailing mark, so "great, thumbs up emojis!" becomes
            // "great [[S0]]" when firstKey is 0.
            var pattern = @"(?:,[ \t]*|[ \t]*)\b(?:(two|2|three|3)\s+)?" + phrase +
                          @"(?:\s+face)?\s+(?:emoji|emoticon)(?:s|'s)?\b[.,!?]?";
            var re = new Regex(pattern, Util.IC);
            // Matches are replaced last to first so the indexes of earlier matches stay valid; the
            // match nearest the end of the text gets the lowest key.
            foreach (var m in re.Matches(t).Reverse().ToList())
            {
                // "three skull emojis" gives n = 3, so the map entry holds three skull characters.
                var n = m.Groups[1].Success ? counts.GetValueOrDefault(m.Groups[1].Value.ToLowerInvariant(), 1) : 1;
                var ph = $"[[S{key}]]";
                key++;
                map[ph] = string.Concat(Enumerable.Repeat(e, n));
                // A single space replaces whatever spacing or comma the match consumed, keeping
                // the placeholder apart from the preceding word.
                t = t[..m.Index] + " " + ph + t[(m.Index + m.Length)..];
            }
        }
        return (t, map);
    }
}
