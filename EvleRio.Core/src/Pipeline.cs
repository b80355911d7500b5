using System.Net.Http;
using EvleRio.Core.Text;

namespace EvleRio.Core;

/// <summary>
/// What EvleRio knew while you were speaking: the window you were in, its title, page,
/// the chat it shows and the names on screen.
/// </summary>
public sealed record Focus(
    string Process = "", string Title = "", string Url = "", string Chat = "",
    IReadOnlyList<string>? Names = null, string ChatFrom = "")
{
    /// <summary>
    /// Names may be null; this gives an empty list so name handling never sees null.
    /// </summary>
    public IReadOnlyList<string> ScreenNames => Names ?? [];
}

/// <summary>
/// What the rest of the app needs to know about one utterance: the text to type, whether
/// (and why) the rewrite was thrown away, how long it took, and what we made of the room.
/// </summary>
public sealed record Cleaned(string Text, string? Rule, int AiMs, string Note, string Person, IReadOnlyList<string> Swaps);

/// <summary>
/// text → (person) → clean (rewrite, or keep as heard) → respell → chat style (messaging only).
/// The room's names go through a deterministic guard: a rewrite that moves one
/// does not stand.
/// </summary>
public sealed class PipelineOptions
{
    /// <summary>
    /// Whether the cleaning pass may run for this utterance. When off, the raw text is
    /// pasted with only the deterministic, local fixes applied.
    /// </summary>
    public bool AllowAI { get; init; } = true;
    /// <summary>
    /// How long to wait for the cleaning reply before pasting as heard.
    /// </summary>
    public TimeSpan Cutoff { get; init; } = TimeSpan.FromSeconds(2.5);
    /// <summary>Your address book.</summary>
    public IReadOnlyList<Person> Contacts { get; init; } = [];
    /// <summary>Whom the open chat is with, or nobody. Called for messaging windows. Default: nobody.</summary>
    public Func<string, Person?> MatchPerson { get; init; } = static _ => null;
    /// <summary>Your spelling preferences, as one value.
    /// Respelling runs deterministically after rewriting, never as an instruction in the prompt. Default: leave alone.</summary>
    public Text.Spelling? Spelling { get; init; }
    /// <summary>Handed to the chat styling step for messaging windows.</summary>
    public Func<bool>? Coin { get; init; }
}

public static class Pipeline
{
    public static async Task<Cleaned> FinishAsync(
        string raw, Rules rules, IServerCleaner cleaner, Focus focus,
        PipelineOptions? options = null, Action? onCleaning = null)
    {
        var o = options ?? new PipelineOptions();
        // Numbers are fixed first. The keys of heldNumbers stay in the text until after cleaning
        // and are turned back into their values near the end.
        var (input, heldNumbers) = Text.Numbers.Fix(raw);
        var (prepared, expand, swaps) = Text.Names.NamePass(
            Text.SelfCorrect.DropRestarts(Text.Symbols.Fix(input)), rules, focus.ScreenNames,
            o.Contacts.Select(static c => c.Name));
        var rule = rules.Rule(focus.Process, focus.Title, focus.Url);
        // A chat popup with no rule of its own is treated as a message.
        if (rule == null && focus.ChatFrom == "popup") rule = "messaging";
        Person? person = null;
        string who = "";
        if (rule == "messaging")
        {
            // For a messaging window with no chat, the cleaned window title stands in. A popup
            // keeps its empty chat, so who becomes "?".
            var chat = focus.Chat.Length == 0 && focus.ChatFrom != "popup" ? Cleanup.CleanTitle(focus.Title) : focus.Chat;
            person = o.MatchPerson(chat);
            who = person != null ? $"{person.Name} ({person.Register})" : chat.Length == 0 ? "?" : "? " + chat;
        }
        var text = prepared;
        var ms = 0;
        var note = "";
        if (o.AllowAI && Cleanup.NeedsAI(prepared, rule))
        {
            if (cleaner != null)
            {
                onCleaning?.Invoke();
                var t1 = DateTime.UtcNow;
                try
                {
                    using var cts = new CancellationTokenSource(o.Cutoff);
                    var vocab = ServerCleaner.Vocabulary(prepared, rules.Terms, 40);
                    var work = cleaner.CleanAsync(prepared, rule ?? "", vocab, cts.Token);
                    // The delay returns at Cutoff even if the cleaner ignores the token, so a slow
                    // cleaner never holds up the paste.
                    if (await Task.WhenAny(work, Task.Delay(o.Cutoff)) != work) // cancelled if Cutoff elapses
                        throw new CleanException("cleanup took too long");
                    // The task has finished by now. Awaiting it rethrows any cleaner failure into
                    // the catch below.
                    var output = await work;
                    // These keys must survive the rewrite, so the reply check is told about them.
                    var expanded = expand.Keys.Concat(heldNumbers.Keys).ToList();
                    var terms = rules.Terms.SelectMany(t => t.ToLowerInvariant().Split(' ')).ToHashSet();
                    if (Text.ReplyCheck.Problem(output, prepared, expanded, terms) is { } problem)
                        note = $"pasted as heard ({problem})"; // the unedited words still beat the reply
                    else text = output;
                }
                catch (Exception e) when (e is CleanException or HttpRequestException or OperationCanceledException)
                {
                    var msg = e is OperationCanceledException ? "cleanup took too long" : e.Message;
                    // The message is capped at 100 characters so a long server error can't flood
                    // the note.
                    note = $"pasted as heard ({msg[..Math.Min(100, msg.Length)]})";
                }
                // Time is measured on success and failure alike. It stays 0 when no cleaning call
                // was made.
                ms = (int)(DateTime.UtcNow - t1).TotalMilliseconds;
            }
            else note = "pasted as heard (not activated)";
        }
        // Slang stripping is for writing up, not for chat messages or chat apps.
        if (rule != "messaging" && !Rules.IsChatApp(focus.Process, focus.Url))
            text = Cleanup.NoSlang(text);
        // The held keys are swapped back only after the rewrite and slang pass, so neither sees
        // the full forms. Where a key appears in both maps, expand wins.
        foreach (var (key, full) in expand.Concat(heldNumbers.Where(h => !expand.ContainsKey(h.Key))))
            text = text.Replace(key, full);
        // Respelling comes after every rewrite, so the cleaner can't undo it.
        text = Respeller.Respell(Cleanup.NoDashes(text), o.Spelling).Trim();
        // Chat styling runs last, so it works on the final spelling.
        if (rule == "messaging") text = Chat.Style(text, person, new NameBook(rules.Terms, o.Contacts), o.Coin);
        return new Cleaned(text, rule, ms, note, who, swaps);
    }
}
