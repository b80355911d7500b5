using System.Linq;
using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Respell a transcript to one regional spelling, American or Australian / British. It
/// works on a whole transcript, word by word, and leaves inline code and technical tokens
/// (anything in backticks or holding "_", "." or "/") alone.
///
/// The tables hold only word pairs where the target spelling is <b>unambiguous</b> (one US
/// form, one UK form). "tire"/"tyre" depends on usage ("tire of it" vs "flat tyre"), so a
/// word -> word table would get it wrong; such words are left out.
/// </summary>
public static class Respeller
{
    /// <summary>
    /// Maps US to UK spelling. The indexer overwrites, so a later entry for the same word wins.
    /// </summary>
    private static Dictionary<string, string> BuildUk()
    {
        var m = new Dictionary<string, string>();

        // -or / -our, as whole word families (root + regular suffix).
        string[] orStems = {
            "color", "favor", "flavor", "honor", "humor", "labor", "neighbor", "rumor",
            "behavior", "harbor", "vapor", "endeavor", "armor", "odor", "parlor", "savor",
            "valor", "clamor", "rigor", "splendor"
        };
        foreach (var us in orStems)
        {
            // "color" -> "colour", and each suffix is added to both forms: "favorite" ->
            // "favourite", "colored" -> "coloured".
            var uk = us[..^2] + "our";
            foreach (var suf in new[] { "", "s", "ed", "ing", "ful", "able", "ably", "less",
                "ite", "ites", "er", "ers", "hood", "ings" })
                m[us + suf] = uk + suf;
        }

        {
            var erToRe = new Dictionary<string, string>
            {
                ["center"] = "centre", ["theater"] = "theatre", ["liter"] = "litre",
                ["fiber"] = "fibre", ["caliber"] = "calibre", ["somber"] = "sombre",
                ["meager"] = "meagre", ["kilometer"] = "kilometre", ["centimeter"] = "centimetre",
                ["millimeter"] = "millimetre", ["luster"] = "lustre", ["saber"] = "sabre",
                ["specter"] = "spectre",
            };
            foreach (var (us, uk) in erToRe)
            {
                m[us] = uk;
                // Each plural is added beside its singular: "centers" -> "centres".
                m[us + "s"] = uk + "s";
            }

            // The loop above adds only "s". The UK forms of these also drop the "e".
            m["centered"] = "centred";
            m["centering"] = "centring";

            string[] ll = {
                "travel", "cancel", "model", "label", "fuel", "level", "signal",
                "channel", "counsel", "dial", "marvel", "jewel", "tunnel", "total",
                "pedal", "quarrel", "shovel", "spiral", "unravel", "panel"
            };
            // The l is doubled before -ed, -ing, -er and -ers: "traveled" -> "travelled". "total"
            // gets only -ed and -ing.
            foreach (var s in ll)
                foreach (var suf in new[] { "ed", "ing", "er", "ers" })
                    if (s != "total" || !suf.StartsWith("er"))
                        m[s + suf] = s + "l" + suf;

            m["marvelous"] = "marvellous";
            m["jewelry"] = "jewellery";

            var singles = new Dictionary<string, string>
            {
                ["gray"] = "grey", ["grays"] = "greys",
                ["mom"] = "mum", ["moms"] = "mums",
                ["defense"] = "defence", ["offense"] = "offence",
                ["catalog"] = "catalogue", ["catalogs"] = "catalogues",
                ["aluminum"] = "aluminium",
                ["cozy"] = "cosy",
                ["plow"] = "plough",
                ["mustache"] = "moustache",
                ["fulfill"] = "fulfil", ["fulfills"] = "fulfils", ["fulfillment"] = "fulfilment",
                ["enroll"] = "enrol", ["enrollment"] = "enrolment",
                ["skillful"] = "skilful", ["willful"] = "wilful",
                ["judgment"] = "judgement", ["judgments"] = "judgements",
                ["pajamas"] = "pyjamas",
                ["artifact"] = "artefact", ["artifacts"] = "artefacts",
                ["maneuver"] = "manoeuvre", ["maneuvers"] = "manoeuvres",
                ["estrogen"] = "oestrogen",
                ["pediatric"] = "paediatric",
                ["anemia"] = "anaemia",
                ["encyclopedia"] = "encyclopaedia",
                ["installment"] = "instalment", ["installments"] = "instalments",
                ["analog"] = "analogue",
            };
            foreach (var (us, uk) in singles)
                m[us] = uk;
        }

        return m;
    }

    /// <summary>
    /// BuildUs reads ukWords, so it must run after BuildUk.
    /// </summary>
    private static Dictionary<string, string> BuildUs()
    {
        var m = new Dictionary<string, string>();

        // Reverse of the UK table; the first US form for a UK spelling wins.
        foreach (var (us, uk) in ukWords)
            m.TryAdd(uk, us);

        // -ise/-isation families -> -ize/-ization
        string[] izeRoots = {
            "organis", "realis", "recognis", "apologis", "prioritis", "optimis", "customis",
            "finalis", "summaris", "maximis", "minimis", "emphasis", "specialis", "utilis",
            "categoris", "criticis", "memoris", "personalis", "visualis", "standardis",
            "authoris", "centralis", "monetis", "normalis", "synchronis", "familiaris",
            "characteris", "capitalis", "mobilis", "stabilis", "scrutinis", "sympathis",
            "energis", "modernis"
        };
        foreach (var iz in izeRoots)
        {
            // The root's final "s" becomes "z": "organis" + "ation" -> "organization". The
            // "emphasis" root yields "emphasise" -> "emphasize" here.
            var zeFam = iz[..^1] + "z";
            foreach (var suf in new[] { "e", "es", "ed", "ing", "er", "ers", "ation", "ations" })
                m[iz + suf] = zeFam + suf;
        }

        // -yse/-ysed/-ysing -> -yze. "analyses" is also the plural of "analysis", so it stays.
        m["analyse"] = "analyze"; m["analysed"] = "analyzed";
        m["analysing"] = "analyzing";
        m["paralyse"] = "paralyze"; m["paralysed"] = "paralyzed";

        // "emphasis" is a noun in both spellings; only the verb changes.
        m.Remove("emphasis");
        m["emphasise"] = "emphasize";
        m["emphasised"] = "emphasized";
        m["emphasising"] = "emphasizing";
        return m;
    }

    /// <summary>Respell to the user's chosen spelling. Words with no known counterpart
    /// stay as dictated. No spelling chosen leaves the text alone.</summary>
    public static string Respell(string text, Spelling? s)
    {
        if (s is not { } spelling) return text;
        // wordRe takes backtick spans whole, and words of two or more letters with apostrophes,
        // "_", "." and "/" kept inside. So "file.txt" reaches SpellWord as one token, and single
        // letters never match.
        return wordRe.Replace(text, m => SpellWord(m.Value, spelling));
    }

    /// <summary>Short display name for the spelling choice.</summary>
    public static string Label(this Spelling s) => s == Spelling.American ? "American" : "Australian / British";

    private static string SpellWord(string w, Spelling s)
    {
        if (w.StartsWith('`') || w.Any(c => "_./".Contains(c)))
            return w; // inline code / technical style

        // Inner capitals (mixed case) are left alone; all-caps words are respelled.
        if (w.Skip(1).All(c => !char.IsUpper(c)) == false // not any inner caps
            && !w.All(c => !char.IsLower(c)))             // skip all-caps acronyms
            return w;

        // The tables hold bare words, so a token with an apostrophe, such as "color's", stays as
        // dictated.
        var lo = w.ToLowerInvariant();
        var target = s == Spelling.AustralianBritish
            ? ukWords.GetValueOrDefault(lo)
            : usWords.GetValueOrDefault(lo);

        // Words outside the table: -ize/-yze families to -ise/-yse for UK.
        if (target is null && s == Spelling.AustralianBritish)
            target = UkIze(lo);

        // If the counterpart equals the lowercased word, the original is returned so its casing is
        // kept.
        if (target is null || target == lo)
            return w;

        // capitalization: keep all-caps and an initial cap
        if (w.All(c => !char.IsLower(c)))
            return target.ToUpperInvariant();
        // "Color" -> "Colour". Mixed-case words were already returned unchanged above.
        if (char.IsUpper(w[0]))
            return char.ToUpperInvariant(target[0]) + target[1..];
        return target;
    }

    /// <summary>
    /// Used only for UK spelling. Returns null when no rule applies.
    /// </summary>
    private static string? UkIze(string w)
    {
        // -yze -> -yse (analyze -> analyse)
        var mYze = Regex.Match(w, @"yz(e|es|ed|ing|er|ers)$");
        // "analyzed" -> "analysed". Words of six letters or fewer are left alone.
        if (mYze.Success && w.Length > 6)  // rough length guard
            return w[..mYze.Index] + "ys" + mYze.Value[2..];
        // -ize -> -ise (realize -> realise, realization -> realisation), but not short roots
        // like prize, nor size, seize, capsize, baize or maize.
        var mIz = Regex.Match(w, @"iz(e|es|ed|ing|er|ers|ation|ations|able)$");
        if (!mIz.Success) return null;
        var root = w[..mIz.Index];
        // A root under three letters is left alone: "prize" has root "pr". Any word containing
        // "siz" is left, e.g. "downsize" and "downsizing". Otherwise "realization" -> "realisation".
        if (root.Length < 3 || w.Contains("siz") || new[] { "seize", "capsize", "baize", "maize" }
            .Any(x => w.StartsWith(x))) return null;
        return root + "is" + mIz.Value[2..];
    }

    /// <summary>
    /// This must stay above usWords. Static fields initialise in textual order, and BuildUs reads
    /// ukWords, which would still be null.
    /// </summary>
    private static readonly Dictionary<string, string> ukWords = BuildUk();
    private static readonly Dictionary<string, string> usWords = BuildUs();
    private static readonly Regex wordRe = new(@"`[^`]*`|[A-Za-z][A-Za-z'_./]*[A-Za-z]");
}
