/*
 * Corrects misheard names in dictated text by matching words against screen text, rule terms and
 * contacts. NamePass runs Fix twice: first against screen words alone, then against the merged
 * list from Known after rule preparation and self-correction removal. Fix scans tokens left to
 * right, trying multi-word runs, then sound-alike pairs, then single words, where a single word is
 * looked up exactly or through Closest. Closest matches sound keys from SoundKey and limits
 * spelling distance with EditDistance. IsPlain keeps ordinary words from being rewritten. Edits
 * are collected against original offsets and applied at the end.
 */
namespace EvleRio.Core.Text;

using System.Text.RegularExpressions;

public static class Names
{
    public static bool IsPlain(string word)
    {
        var w = word.ToLowerInvariant();
        var plain = Words.Plain.Value;
        if (plain.Contains(w) || Cleanup.SpokenForms.Any(f => f.Spoken == w)) return true;
        // Every matching suffix is tried, not only the longest: "players" tests "player" (from
        // "s") and also "play" (from "ers").
        foreach (var suf in new[]
                 {
                     "s", "es", "ed", "d", "ing", "er", "ers", "ly", "y", "ise", "ised", "ising", "isation"
                 })
            if (w.EndsWith(suf))
            {
                var stem = w[..^suf.Length];
                // Adding "ize" lets British spellings reach the list, e.g. "organise" strips "ise"
                // to "organ" and finds "organize".
                if (stem.Length >= 3 && (plain.Contains(stem) || plain.Contains(stem + "e") || plain.Contains(stem + "ize")))
                    return true;
            }
        return false;
    }


    /// <summary>
    /// Builds a consonant skeleton: vowels vanish except a leading one (recorded as 'a'), h and w
    /// vanish, and some digraphs map to one code. "thompson" gives t+h→'0', m, p, s, n, so the key
    /// is "0mpsn".
    /// </summary>
    public static string SoundKey(string word)
    {
        var w = word.ToLowerInvariant().Where(char.IsLetter).ToArray();
        var key = new List<char>();
        for (var i = 0; i < w.Length;)
        {
            var c = w[i];
            char? code = null;
            var step = 1;
            switch (c)
            {
                case 'a' or 'e' or 'i' or 'o' or 'u' or 'y' or 'h' or 'w':
                    // only a leading vowel counts
                    if (i == 0 && c != 'h' && c != 'w') code = 'a';
                    break;
                case 'c' when cx() == 'h':
                    code = 'x';
                    step = 2;
                    break;
                case 'c':
                    // "ck" consumes both letters; otherwise c is soft before e, i or y, and hard
                    // elsewhere, including at the end of the word.
                    if (cx() == 'k')
                    {
                        code = 'k';
                        step = 2;
                        break;
                    }
                    code = cx() is { } n && "eiy".Contains(n) ? 's' : 'k';
                    break;
                case 's' when cx() == 'h':
                    code = 'x';
                    step = 2;
                    break;
                case 's':
                    code = 's';
                    break;
                case 'p' when cx() == 'h':
                    code = 'f';
                    step = 2;
                    break;
                case 'p':
                    code = 'p';
                    break;
                case 't' when cx() == 'h':
                    code = '0';
                    step = 2;
                    break;
                case 't':
                    code = 't';
                    break;
                case 'g' when cx() == 'h':
                    step = 2;
                    break; // silent
                case 'g':
                    code = 'g';
                    break;
                case 'q':
                    code = 'k';
                    break;
                case 'z':
                    code = 's';
                    break;
                case 'x':
                    // x is written as the two codes "ks".
                    key.Add('k');
                    code = 's';
                    break;
                default:
                    code = c;
                    break;
            }
            // Repeated codes collapse even across vowels, since vowels add no code: "bobby" yields
            // just "b".
            if (code is { } ch && (key.Count == 0 || key[^1] != ch))
                key.Add(ch);
            i += step;
            continue;

            // Peeks ahead in the letter array, giving null past the end so digraph tests fail
            // safely on the last letter.
            char? cx(int n = 1) => i + n < w.Length ? w[i + n] : null;
        }
        return new string(key.ToArray());
    }

    internal static bool SoundsAlike(string a, string b)
    {
        // 'j' and 'a' are often confused by speech recognition.
        HashSet<string> Keys(string w)
        {
            var k = SoundKey(w);
            return k.StartsWith('j') ? [k, "a" + k[1..]] : [k];
        }

        // The length limit applies to the raw words, not to their keys.
        if (a.Length < 4 || b.Length < 4) return false;
        // A key starting with 'j' also gets its 'a' form, so "jorge" ("jrg") overlaps a word keyed
        // "arg".
        var ak = Keys(a);
        var bk = Keys(b);
        return ak.Any(k => k.Length >= 2) && ak.Overlaps(bk);
    }

    /// <summary>
    /// Levenshtein distance held in one rolling row: row[j] is the distance from the first i
    /// letters of a to the first j of b, and prev carries the diagonal cell. Memory grows with b
    /// only; "kitten" vs "sitting" gives 3.
    /// </summary>
    internal static int EditDistance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 0; i < a.Length; i++)
        {
            var prev = row[0];
            row[0] = i + 1;
            for (var j = 0; j < b.Length; j++)
            {
                var cur = row[j + 1];
                // Substitution comes from the diagonal, deletion from the cell above (cur), and
                // insertion from the cell to the left (row[j]).
                row[j + 1] = Math.Min(Math.Min(prev + (a[i] == b[j] ? 0 : 1), cur + 1), row[j] + 1);
                prev = cur;
            }
        }
        return row[b.Length];
    }

    /// <summary>Capitalized words that are likely names.</summary>
    public static List<string> NameWords(string text)
    {
        var matches = wordRe.Matches(text);
        var result = new List<string>();
        foreach (Match m in matches)
        {
            var w = m.Value;
            // A candidate needs 4 to 30 characters, at least one capital and no leading digit.
            if (w.Length < 4 || w.Length > 30) continue;
            if (!w.Any(char.IsUpper)) continue;
            if (char.IsDigit(w[0])) continue;
            var before = text[..m.Index].Trim();
            // Only the trimmed text before the word is inspected; a word at the very start is
            // never mid-sentence.
            var midSentence = before.Length > 0 && !".?!:".Contains(before[^1]);
            // A word that is not plain counts anywhere, a plain one only inside a
            // sentence, or when it is long and the text is very short.
            if (!IsPlain(w) || midSentence || (matches.Count <= 2 && w.Length >= 6))
                result.Add(w);
        }
        return result;
    }

    // An internal capital or digit, next to lowercase letters, marks an identifier.
    internal static bool LooksCompound(string w) =>
        w.Skip(1).Any(c => char.IsUpper(c) || char.IsDigit(c)) && w.Any(char.IsLower);

    public static List<KnownName> Known(IEnumerable<string> screen, IEnumerable<string> dictionary,
        IEnumerable<string> contactNames)
    {
        var on = screen.ToList();
        // Contact names are split on spaces, and only parts starting with a capital are kept.
        var contacts = contactNames.SelectMany(n => n.Split(' '))
            .Where(p => p.Length > 0 && char.IsUpper(p[0]));
        // all-caps screen words come last
        var shouting = on.Where(s => s == s.ToUpperInvariant());
        // Order sets priority because duplicates are dropped later: mixed-case screen words first,
        // then trimmed dictionary and contact entries, then all-caps screen words. A screen word
        // with no letters equals its upper form, so it counts as all-caps.
        var all = on.Where(s => s != s.ToUpperInvariant())
            .Select(s => new KnownName(s, true))
            .Concat(dictionary.Concat(contacts).Select(s => new KnownName(s.Trim(), false)))
            .Concat(shouting.Select(s => new KnownName(s, true)));
        var seen = new HashSet<string>();
        // The length test runs before seen.Add, so short names never claim a slot; among equal
        // Flat forms the first in order survives.
        return [.. all.Where(k => k.Flat.Length >= 4 && seen.Add(k.Flat))];
    }

    public static (string Text, Dictionary<string, string> ProtectedTerms, List<string> Fixes) NamePass(
        string raw, Rules rules, IReadOnlyList<string> screen, IEnumerable<string>? contactNames = null)
    {
        // The first pass uses screen words only, with screenFirst enabling capital-aware and
        // plural-aware screen matching.
        var (screenText, screenFixes) = Fix(raw, [.. screen.Select(s => new KnownName(s, true))], screenFirst: true);
        // The dictionary from Prepare is passed back unchanged as ProtectedTerms.
        var (prepared, back) = rules.Prepare(screenText, screen);
        var (text, fixes) = Fix(SelfCorrect.DropSelfCorrections(prepared),
            Known(screen, rules.Terms, contactNames ?? []), screenFirst: false);
        // Fixes are reported in pass order: screen fixes first, then the rest.
        return (text, back, [.. screenFixes, .. fixes]);
    }

    public static (string Text, List<string> Fixes) Fix(
        string text, IReadOnlyList<KnownName> known, bool screenFirst = false)
    {
        // Tokens are letter/digit runs with an optional apostrophe suffix; only offsets are kept,
        // so all later slicing reads the original text.
        var toks = tokenRe.Matches(text).Select(m => (m.Index, m.Length)).ToList();
        var map = new Dictionary<string, KnownName>();
        // TryAdd keeps the first entry per Flat form, so the order of known decides which spelling
        // wins.
        foreach (var k in known) map.TryAdd(k.Flat, k);

        // Edits are appended in ascending, non-overlapping position order because i only moves
        // forward.
        var edits = new List<(int Loc, int Len, string Text)>();
        var fixes = new List<string>();
        var i = 0;
        while (i < toks.Count)
        {
            var joined = false;
            // Three-token runs are tried before two so a longer name beats its prefix.
            foreach (var n in new[] { 3, 2 })
                if (i + n <= toks.Count)
                {
                    var run = toks.GetRange(i, n);
                    // Every gap in the run must be exactly one space or one hyphen.
                    if (!run.Zip(run.Skip(1)).All(p => Sep((p.First, p.Second)))) continue;
                    var span = (Index: run[0].Index, Length: run[^1].Index + run[^1].Length - run[0].Index);
                    var flat = new string(Slice(span.Index, span.Length).ToLowerInvariant()
                        .Where(char.IsLetterOrDigit).ToArray());
                    // "git hub" flattens to "github"; it is rewritten if the known entry is
                    // off-screen or looks compound like "GitHub". A plain on-screen word without
                    // an inner capital is never joined.
                    if (!map.TryGetValue(flat, out var found)
                        || (found.OnScreen && !LooksCompound(found.Text))
                        || InCode(span))
                        continue;
                    // A run already spelled exactly is still consumed, just without an edit.
                    if (Slice(span.Index, span.Length) != found.Text)
                    {
                        edits.Add((span.Index, span.Length, found.Text));
                        fixes.Add(Slice(span.Index, span.Length) + " → " + found.Text);
                    }
                    i += n;
                    joined = true;
                    break;
                }
            if (joined) continue;
            // Two words said apart may be one known name run together.
            if (i + 1 < toks.Count)
            {
                var pair = Joined(toks[i], toks[i + 1]);
                if (pair is { } pk)
                {
                    var span = (Index: toks[i].Index, Length: toks[i + 1].Index + toks[i + 1].Length - toks[i].Index);
                    edits.Add((span.Index, span.Length, pk.Text));
                    fixes.Add(Slice(span.Index, span.Length) + " → " + pk.Text);
                    i += 2;
                    continue;
                }
            }
            var (loc, len) = toks[i];
            var word = Slice(loc, len);
            i++;
            var parts = word.Split(['\'', '’'], StringSplitOptions.RemoveEmptyEntries);
            // "don't" splits into "don" and "t" and is skipped; "Anna's" passes as a possessive.
            if (parts.Length != 1 && parts[^1].ToLowerInvariant() != "s") continue;
            var name = parts[0];
            if (name.Length < 4) continue;
            // Addresses, version numbers and dotted identifiers are never names.
            if (!name.All(char.IsLetter) || InCode((loc, len))) continue;
            // A plain word is left alone, unless it is capitalized inside a sentence
            // while the screen is consulted first.
            var before = text[..loc].TrimEnd(' ', '\t');
            if (IsPlain(name) && !(screenFirst && char.IsUpper(name[0])
                && before.Length > 0 && !".?!\n".Contains(before[^1])))
                continue;
            // Name is letters only, so its lowercase form is directly comparable with Flat keys.
            var key = name.ToLowerInvariant();
            // A possessive may stand for a name ending in s that the screen holds whole.
            if (screenFirst && parts.Length == 2 && !map.ContainsKey(key)
                && map.TryGetValue(key + "s", out var fromScreen))
            {
                edits.Add((loc, len, fromScreen.Text));
                fixes.Add(Slice(loc, len) + " → " + fromScreen.Text);
                continue;
            }
            if (map.TryGetValue(key, out var match))
            {
                // A known word keeps its spelling, unless the screen shows the exact
                // casing of an identifier.
                if (match.Text != name && match.OnScreen && LooksCompound(match.Text))
                {
                    // Only the name part is replaced, so a trailing "'s" survives.
                    edits.Add((loc, name.Length, match.Text));
                    fixes.Add(name + " → " + match.Text);
                }
                continue;
            }
            var pluralised = false;
            var heardAsName = char.IsUpper(name[0]);
            var c = Closest(key, known, heardAsName);
            // The singular is tried only when it is not already a known name, and a hit gets its
            // "s" back.
            if (c == null && key.EndsWith('s') && !map.ContainsKey(key[..^1]))
            {
                c = Closest(key[..^1], known, heardAsName);
                pluralised = c != null;
            }
            if (c == null && screenFirst)
            {
                // This replacement covers the whole token, including any apostrophe suffix.
                var plural = Closest(key + "s", known, heardAsName);
                if (plural != null)
                {
                    edits.Add((loc, len, plural.Text));
                    fixes.Add(word + " → " + plural.Text);
                    continue;
                }
            }
            if (c != null)
            {
                var repl = c.Text + (pluralised ? "s" : "");
                edits.Add((loc, name.Length, repl));
                fixes.Add(name + " → " + repl);
            }
        }
        var outText = text;
        // Applying from the last edit backwards keeps the offsets of earlier edits valid.
        foreach (var e in edits.AsEnumerable().Reverse())
            outText = outText[..e.Loc] + e.Text + outText[(e.Loc + e.Len)..];
        return (outText, fixes);

        string Slice(int loc, int len) => text.Substring(loc, len);

        // Not speech when surrounded by identifier markers: an address, a URL, a version.
        bool InCode((int loc, int len) r)
        {
            var end = r.loc + r.len;
            if (r.loc > 0 && "@/.".Contains(text[r.loc - 1])) return true;
            if (end >= text.Length || !"@/.".Contains(text[end])) return false;
            // a sentence-ending full stop is followed by a space; an identifier part is not
            return end + 1 < text.Length && char.IsLetter(text[end + 1]);
        }

        // Returns the exact text between two tokens.
        string Gap(((int Loc, int Len) A, (int Loc, int Len) B) p) =>
            Slice(p.A.Loc + p.A.Len, p.B.Loc - p.A.Loc - p.A.Len);

        bool Sep(((int Loc, int Len) A, (int Loc, int Len) B) p)
        {
            var g = Gap(p);
            return g is " " or "-";
        }

        KnownName? Joined((int Loc, int Len) a, (int Loc, int Len) b)
        {
            var g = Gap((a, b));
            if (g != " " && g != "-") return null;
            var aw = Slice(a.Loc, a.Len);
            var bw = Slice(b.Loc, b.Len);
            // Both halves need at least two letters and only letters.
            if (aw.Length < 2 || bw.Length < 2
                || !(aw + bw).All(char.IsLetter)) return null;
            var span = (a.Loc, b.Loc + b.Len - a.Loc);
            if (InCode(span)) return null;
            // Two plain words are speech, unless both are capitalized.
            if (!(char.IsUpper(aw[0]) && char.IsUpper(bw[0]))
                && IsPlain(aw) && IsPlain(bw))
                return null;
            var flat = (aw + bw).ToLowerInvariant();
            var key = JoinKey(flat);
            if (key.Length < 3) return null;
            // Only off-screen, letters-only, non-plain names of six or more letters with the same
            // join key qualify. Spelling may differ by at most max(2, two fifths of the longer
            // length): 10 letters allow 4.
            var hits = known
                .Where(k => !k.OnScreen && k.Flat.Length >= 6 && k.Flat.All(char.IsLetter)
                            && !IsPlain(k.Text) && JoinKey(k.Flat) == key
                            && EditDistance(flat, k.Flat) <= Math.Max(2, Math.Max(flat.Length, k.Flat.Length) * 2 / 5))
                .ToList();
            // Any ambiguity leaves the pair untouched.
            return hits.Count == 1 ? hits[0] : null;
        }
    }

    /// <summary>
    /// Drops a trailing 'r' only from keys longer than three codes, so "tnsr" becomes "tns" but
    /// "bkr" stays.
    /// </summary>
    internal static string JoinKey(string word)
    {
        var k = SoundKey(word);
        // a trailing r is often not pronounced
        return k.Length > 3 && k.EndsWith('r') ? k[..^1] : k;
    }

    internal static KnownName? Closest(string word, IReadOnlyList<KnownName> known, bool heardAsName = true)
    {
        var key = SoundKey(word);
        // Keys shorter than two codes match too much to be useful.
        if (key.Length < 2) return null;
        var candidates = new List<(KnownName N, int Dist)>();
        foreach (var k in known.Where(n => n.Flat.All(char.IsLetter)))
        {
            // 'j' and 'a' are a recurring confusion: a distinctive name on the screen
            // that sounds alike may be reached further.
            var alike = k.Key != key && heardAsName && k.OnScreen
                        && (k.Key.StartsWith('j') || key.StartsWith('j'))
                        && !IsPlain(k.Text) && SoundsAlike(word, k.Flat);
            if (k.Key != key && !alike) continue;
            // an all-caps word on the screen is never reached
            if (k.OnScreen && k.Text == k.Text.ToUpperInvariant()) continue;
            // A word heard in lowercase is never turned into a plain word.
            if (!heardAsName && IsPlain(k.Text)) continue;
            var dist = EditDistance(word, k.Flat);
            // The sound-alike route allows three quarters of the name length, e.g. 6 edits for an
            // 8-letter name.
            if (dist <= (alike ? k.Flat.Length * 3 / 4 : Slack(k)))
                candidates.Add((k, dist));
        }
        // Distinctive names outrank plain ones whenever any are in range.
        var distinctive = candidates.Where(n => !IsPlain(n.N.Text)).ToList();
        if (distinctive.Count > 0) candidates = distinctive;
        if (candidates.Count == 0) return null;
        var least = candidates.Min(n => n.Dist);
        // several names at the same distance is a tie, except one the screen confirms
        var near = candidates.Where(n => n.Dist == least).ToList();
        if (near.Count == 1) return near[0].N;
        var seen = near.Where(n => n.N.OnScreen).ToList();
        // With several at the least distance, only a single on-screen candidate breaks the tie;
        // otherwise the result is null.
        return seen.Count == 1 ? seen[0].N : null;

        // With a key over two codes the slack is max(2, two fifths of the longer length): 7
        // letters give 2, 10 give 4. Shorter keys allow 1 under six letters, else 2.
        int Slack(KnownName k)
        {
            var scale = Math.Max(word.Length, k.Flat.Length);
            if (key.Length > 2) return Math.Max(2, scale * 2 / 5);
            if (word.Length < 6) return 1;
            // a longer word with a short sound key may be two letters off
            return 2;
        }
    }

    readonly static Regex wordRe = new(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike wordRe, this also takes an apostrophe suffix, so "Anna's" is one token.
    /// </summary>
    readonly static Regex tokenRe = new(@"[\p{L}\p{N}]+(?:['’][\p{L}]+)?", RegexOptions.CultureInvariant);
}
