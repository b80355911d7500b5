using System.Text.RegularExpressions;

namespace EvleRio.Core.Text;

/// <summary>
/// Holds the terms, the app table, the corrections and the snippets. All are fixed once the
/// constructor has run.
/// </summary>
public sealed class Rules
{
    /// A starter table of process names and the rule each one gets.
    public static readonly (string Process, string Rule)[] StarterApps =
    {
        ("outlook.exe","email"),("olk.exe","email"),("thunderbird.exe","email"),("hxoutlook.exe","email"),
        ("whatsapp.exe","messaging"),("whatsapp.root.exe","messaging"),("messenger.exe","messaging"),("beeper.exe","messaging"),
        ("winword.exe","docs"),("notion.exe","docs"),("obsidian.exe","docs"),("onenote.exe","docs"),
        ("windowsterminal.exe","code"),("cmd.exe","code"),("powershell.exe","code"),("pwsh.exe","code"),
        ("code.exe","code"),("cursor.exe","code"),("claude.exe","code"),("chatgpt.exe","code"),
    };

    /// Browsers take their rule from the page's URL, or from the window title
    /// when no URL is known.
    public static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        { "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "arc.exe", "opera.exe", "vivaldi.exe" };

    public IReadOnlyList<string> Terms { get; }

    private readonly Dictionary<string, string> apps;
    private readonly List<(string Wrong, string Right)> corrections;
    private readonly List<(string Trigger, string Text)> snippets;

    public Rules(
        IEnumerable<string>? terms = null,
        IDictionary<string, string>? apps = null,
        IEnumerable<(string Wrong, string Right)>? corrections = null,
        IEnumerable<(string Trigger, string Text)>? snippets = null,
        bool addCasing = false)
    {
        // Terms are trimmed and blank entries dropped. This also removes the single empty entry
        // that a missing or empty dictionary.txt splits into.
        Terms = (terms ?? []).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        // Process lookups ignore case. A caller's table with two keys that differ only in case
        // makes this copy throw.
        this.apps = new Dictionary<string, string>(apps ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        this.corrections = new List<(string Wrong, string Right)>(corrections ?? []);
        // Casing pairs go after the user's corrections, so Prepare applies them last.
        this.corrections.AddRange(addCasing ? Casing(Terms) : []);
        // Longest first so a trigger wins over one of its own parts.
        this.snippets = (snippets ?? []).OrderByDescending(s => s.Trigger.Length).ToList();
    }

    /// If any file is missing the app keeps running without that layer.
    /// corrections also gets the casing of the terms.
    public static Rules Load(string folder)
    {
        string Read(string name)
        {
            var p = Path.Combine(folder, name);
            return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
        }
        // Each line splits at its first tab only, so the right-hand side may hold tabs. Lines
        // without a tab are skipped, and a trailing \r from CRLF files is removed.
        List<(string, string)> Pairs(string name) =>
            Read(name).Split('\n')
                .Select(l => l.TrimEnd('\r').Split('\t', 2))
                .Where(p => p.Length == 2).Select(p => (p[0], p[1])).ToList();
        var apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first line for a process, so repeated or differently cased names do not
        // throw.
        foreach (var (process, rule) in Pairs("apps.tsv"))
            apps.TryAdd(process, rule);
        return new Rules(
            Read("dictionary.txt").Split('\n').Select(t => t.Trim()),
            apps,
            Pairs("corrections.tsv"),
            Pairs("snippets.tsv"),
            addCasing: true);
    }

    /// A term with capitals that holds a word outside the English list (a plural
    /// of an English word counts as English) corrects to its own casing. Terms
    /// made of ordinary words ("Biome", "Converge") stay.
    internal static IEnumerable<(string, string)> Casing(IEnumerable<string> terms)
    {
        // If "github" is not in the list, the term "GitHub" yields ("GitHub", "GitHub"), and the
        // case-insensitive swap rewrites "github" as "GitHub". All-lowercase terms have no casing
        // to restore and are skipped.
        var english = Words.English.Value;
        return terms
            .Where(t => t != t.ToLowerInvariant())
            .Where(t => t.ToLowerInvariant().Split(' ', '-')
                .Where(w => w.Length > 0)
                .Any(w => !english.Contains(w)
                    && !(w.EndsWith('s') && english.Contains(w[..^1]))))
            .Select(t => (t, t));
    }

    /// Browsers by URL, or by window title when there is none; other apps by
    /// their entry in the apps table.
    public string? Rule(string process, string title, string url = "")
    {
        if (Browsers.Contains(process))
        {
            var u = url.ToLowerInvariant();
            // Chat is checked before mail, so "mail.google.com/chat" gives messaging rather than
            // email.
            if (IsChatURL(u)) return "messaging";
            if (u.Contains("mail.google.com") || u.Contains("outlook.live.com") || u.Contains("outlook.office.com")) return "email";
            if (u.Contains("docs.google.com") || u.Contains("notion.so") || u.Contains("notion.site")) return "docs";
            // A known URL that matches nothing gets no rule. The title is used only when the URL
            // is empty.
            if (u.Length > 0) return null;
            // Title matching is case-sensitive.
            return title.Contains("Gmail") || title.Contains("Outlook") ? "email"
                : title.Contains("Google Docs") || title.Contains("Notion") ? "docs"
                : title.Contains("WhatsApp") || title.Contains("Messenger") || title.Contains("Instagram") ? "messaging"
                : null;
        }
        // An unlisted process gets null.
        return apps.GetValueOrDefault(process);
    }

    public static bool IsChatURL(string url)
    {
        var u = Page(url);
        return new[] { "web.whatsapp.com", "messenger.com", "facebook.com/messages", "instagram.com/direct",
                       "linkedin.com/messaging", "chat.google.com", "mail.google.com/chat", "skool.com/chat",
                       "x.com/messages", "x.com/i/chat", "twitter.com/messages" }.Any(p => u.StartsWith(p + "/"))
            || (u.StartsWith("app.manychat.com/") && u.Contains("/chat"));
    }

    /// Host and path, without the scheme and "www.", ending in "/": the query string is anyone's
    /// to send, and "notmessenger.com/" doesn't start with "messenger.com/".
    static string Page(string url) => Regex.Replace(url.ToLowerInvariant(), @"^(?:[a-z]+://)?(?:www\.)?|[?#].*", "") + "/";

    /// Hostname rather than substring: the query string is anyone's to send.
    public static bool IsSocialHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();
        // The leading dot stops "notfacebook.com" from matching while still allowing subdomains.
        return new[] { "facebook.com", "instagram.com", "messenger.com", "linkedin.com", "skool.com" }
            .Any(d => host == d || host.EndsWith("." + d));
    }

    /// Every chat surface's label for a conversation, English only.
    public static string? ConversationName(string s)
    {
        // The lazy group with a trailing \s* leaves trailing spaces out of the name.
        var m = Regex.Match(s, @"^(?:Messages in conversation with|Conversation with|Chat with|Messages with|Messaging with|Open the full conversation with)\s+(.+?)\s*$", Util.IC);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// Where being addressed by name is the convention rather than intrusive.
    public static bool IsChatApp(string process, string url) =>
        new[] { "slack.exe", "discord.exe", "telegram.exe", "signal.exe", "ms-teams.exe" }.Contains(process.ToLowerInvariant())
        || new[] { "app.slack.com", "discord.com", "web.telegram.org", "teams.microsoft.com",
                   "upwork.com/ab/messages", "upwork.com/nx/messages", "fiverr.com/inbox" }.Select(p => p + "/").Any(Page(url).StartsWith);

    /// Static replacements first, then snippets.
    public (string Text, Dictionary<string, string> ProtectedTerms) Prepare(string text, IEnumerable<string>? onScreen = null)
    {
        var s = text;
        // A wrong form the user already has on screen, without the right one,
        // is a name they spell that way and is left alone.
        var seen = (onScreen ?? []).Select(w => w.ToLowerInvariant()).ToHashSet();
        // Corrections run in list order, and each one sees the output of those before it.
        foreach (var (wrong, right) in corrections)
            if (!seen.Contains(wrong.ToLowerInvariant()) || seen.Contains(right.ToLowerInvariant()))
                s = Util.Swap(s, @"\b" + Regex.Escape(wrong) + @"\b", Util.Literal(right), Util.IC);
        // Snippet triggers are matched against text that has already lost its fillers.
        s = Cleanup.StripFillers(s);
        var keep = new Dictionary<string, string>();
        for (var i = 0; i < snippets.Count; i++)
        {
            var (trigger, replacement) = snippets[i];
            // Trigger "sign off" gives \bsign[\s,.]+off\b[.,!?]?, which also matches "sign, off."
            // and consumes one trailing mark.
            var pattern = @"\b" + string.Join(@"[\s,.]+", trigger.Split(' ').Select(Regex.Escape)) + @"\b[.,!?]?";
            // Placeholders are numbered by snippet index from 1. Only snippets that changed the
            // text get an entry in keep.
            var placeholder = $"[[S{i + 1}]]";
            var before = s;
            s = Util.Swap(s, pattern, placeholder, Util.IC);
            if (s != before) keep[placeholder] = replacement;
        }
        // Emoji numbering is started past the last snippet number.
        var (emojied, emoji) = Emoji.Placeholders(s, snippets.Count + 1);
        // On a key clash the snippet entry stays.
        foreach (var (k, v) in emoji) keep.TryAdd(k, v);
        return (emojied, keep);
    }
}
