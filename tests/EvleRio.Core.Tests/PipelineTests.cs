/*
 * Runs Pipeline.FinishAsync on rule files written to a temp folder. apps.tsv maps a process to a
 * style, dictionary.txt lists vocabulary, corrections.tsv maps heard text to typed text and
 * snippets.tsv expands phrases. A FakeCleaner records each call. The tests cover the local-only
 * route, the cleaner route with respelling, fallbacks that paste as heard, AI turned off, and chat
 * style for a matched contact.
 */
using EvleRio.Core.Text;

namespace EvleRio.Core.Tests;

public class PipelineTests : IDisposable
{
    readonly TempDir dir = new();
    readonly Rules rules;
    static readonly Focus Mail = new("outlook.exe", "Inbox - Outlook");

    public PipelineTests()
    {
        File.WriteAllText(dir.File("apps.tsv"), "outlook.exe\temail\nwhatsapp.exe\tmessaging\n");
        File.WriteAllText(dir.File("dictionary.txt"), "EvleRio\nKubernetes\n");
        File.WriteAllText(dir.File("corrections.tsv"), "ever leo\tEvleRio\r\n");
        File.WriteAllText(dir.File("snippets.tsv"), "my sign off\tCheers, Sam\n");
        rules = Rules.Load(dir.Path);
    }

    public void Dispose() => dir.Dispose();

    /// <summary>
    /// The reply ignores its input, so each test fixes what the "AI" returns.
    /// </summary>
    static FakeCleaner Replies(string reply) => new((_, _) => Task.FromResult(reply));

    // Long enough that the router sends it to the cleaner, with a self-correction in it.
    const string Rambling = "the favorite part of ever leo is, actually, the part where we meet on the fifth floor";

    [Fact]
    public async Task Rule_files_and_settings_shape_a_short_dictation_without_the_cleaner()
    {
        var cleaner = Replies("unused");
        // Short text stays local: the correction, the snippet and the default British-style
        // spelling all apply, and the style comes from outlook.exe.
        var result = await Pipeline.FinishAsync("I love the color of ever leo. my sign off",
            rules, cleaner, Mail, new Settings().Pipeline());
        Assert.Equal("I love the colour of EvleRio. Cheers, Sam", result.Text);
        Assert.Equal("email", result.Rule);
        Assert.Empty(cleaner.Calls);
    }

    [Fact]
    public async Task Local_fixes_leave_compounds_whole()
    {
        var cases = new (string Heard, string Typed)[]
        {
            ("We are downsizing.", "We are downsizing."),
            ("It works semi colon then we go.", "It works; then we go."),
            ("Three hundred plus people came.", "Three hundred plus people came."),
        };
        foreach (var (heard, typed) in cases)
            Assert.Equal(typed, (await Pipeline.FinishAsync(heard, rules, null!, Mail, new Settings().Pipeline())).Text);
    }

    [Fact]
    public async Task The_cleaners_reply_is_kept_and_respelled()
    {
        // The reply's "favorite" is respelled after cleaning, and success leaves Note empty.
        var cleaner = Replies("The favorite part of EvleRio is the part where we meet on the fifth floor.");
        var result = await Pipeline.FinishAsync(Rambling, rules, cleaner, Mail, new Settings().Pipeline());
        Assert.Equal("The favourite part of EvleRio is the part where we meet on the fifth floor.", result.Text);
        Assert.Equal("", result.Note);
        var call = Assert.Single(cleaner.Calls);
        Assert.Equal("email", call.Style);
        // Terms heard in the text go first.
        Assert.Equal(["EvleRio", "Kubernetes"], call.Vocabulary);
    }

    [Fact]
    public async Task A_refused_late_or_failed_cleaning_pastes_as_heard()
    {
        // With AI off, this run gives the local-only text that every fallback below must equal.
        var heard = (await Pipeline.FinishAsync(Rambling, rules, null!, Mail, new() { AllowAI = false })).Text;
        // The 200 ms cutoff keeps the never-finishing case short.
        var options = new PipelineOptions { Cutoff = TimeSpan.FromMilliseconds(200) };
        // A reply much longer than the input is refused as added words, a task that never ends
        // hits the cutoff, a CleanException's message goes into the note, and a cancelled task
        // counts as too long.
        var cases = new (FakeCleaner Cleaner, string Note)[]
        {
            (Replies("Here is a much longer reply that invents many new words nobody said at all today " + Rambling),
                "pasted as heard (the AI added words)"),
            (new((_, _) => new TaskCompletionSource<string>().Task), "pasted as heard (cleanup took too long)"),
            (new((_, _) => throw new CleanException("server error 500")), "pasted as heard (server error 500)"),
            (new((_, ct) => Task.FromCanceled<string>(new CancellationToken(true))), "pasted as heard (cleanup took too long)"),
        };
        foreach (var (cleaner, note) in cases)
        {
            var result = await Pipeline.FinishAsync(Rambling, rules, cleaner, Mail, options);
            Assert.Equal(note, result.Note);
            Assert.Equal(heard, result.Text);
        }
        // A null cleaner with AI allowed gives the "not activated" note.
        Assert.Equal("pasted as heard (not activated)", (await Pipeline.FinishAsync(Rambling, rules, null!, Mail, options)).Note);
    }

    [Fact]
    public async Task Ai_cleanup_off_never_calls_the_cleaner()
    {
        var cleaner = Replies("unused");
        // AiCleanup false maps to AllowAI false, which gives no note, unlike the not-activated
        // case.
        var result = await Pipeline.FinishAsync(Rambling, rules, cleaner, Mail,
            (new Settings { AiCleanup = false }).Pipeline());
        Assert.Empty(cleaner.Calls);
        Assert.Equal("", result.Note);
    }

    [Fact]
    public async Task A_messaging_window_gets_chat_style_for_the_matched_person()
    {
        var sam = new Person("Sam Jones", "Personal");
        // MatchPerson maps the window's chat name to a contact, and Coin returns true, fixing
        // whichever choice it drives.
        var options = new PipelineOptions
        {
            MatchPerson = chat => chat == "Sam Jones" ? sam : null,
            Coin = () => true,
            Spelling = Spelling.American,
        };
        var result = await Pipeline.FinishAsync("Sure. See you at the theatre.", rules, null!,
            new Focus("whatsapp.exe", "Sam Jones - WhatsApp"), options);
        // Chat style lowercases and drops sentence periods, including the inner one, and American
        // spelling turns "theatre" into "theater".
        Assert.Equal("sure see you at the theater", result.Text);
        // The person is shown as "Name (group)".
        Assert.Equal("Sam Jones (Personal)", result.Person);
        Assert.Equal("messaging", result.Rule);

        // A contact's name that holds an apostrophe keeps its capital.
        var dee = new Person("Dee D'arcy", "Personal");
        // The contact's name keeps its capital despite the lowercasing, and the final period is
        // still dropped.
        var named = await Pipeline.FinishAsync("D'arcy says hi.", rules, null!,
            new Focus("whatsapp.exe", "Dee D'arcy - WhatsApp"), new PipelineOptions { Contacts = [dee], MatchPerson = _ => dee, Coin = () => true });
        Assert.Equal("D'arcy says hi", named.Text);
    }
}
