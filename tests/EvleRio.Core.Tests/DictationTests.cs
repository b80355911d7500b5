/*
 * Runs Dictation end to end with hand-written doubles for the hotkey, microphone, speech engine,
 * focus reader and inserter. Every event is logged as text in `events`, so tests can check order.
 * Make hooks the events before calling Start. Pressing and releasing the fake key drives a take,
 * and Current exposes the running task so a test can await it. RunAsync can also be called
 * directly with samples, which skips the key.
 */
using EvleRio.Core.Platform;
using EvleRio.Core.Text;

namespace EvleRio.Core.Tests;

public class DictationTests
{
    /// <summary>
    /// Press and Release raise the events synchronously, so a test plays a user's hold in two
    /// calls.
    /// </summary>
    sealed class Key : IHotkey
    {
        public event Action? Pressed;
        public event Action? Released;
        public void Start() { }
        public void Press() => Pressed?.Invoke();
        public void Release() => Released?.Invoke();
        public void Dispose() { }
    }

    /// <summary>
    /// Counts Begin and End calls, and End returns the fixed array whatever was recorded.
    /// </summary>
    sealed class Mic(float[] take) : IMicrophone
    {
        public int Begins, Ends;
        public void Start() { }
        public void Begin() => Begins++;
        public float[] End() { Ends++; return take; }
        public void Dispose() { }
    }

    /// <summary>
    /// The heard delegate may throw to act as an engine failure; Calls counts transcriptions.
    /// </summary>
    sealed class Speech(Func<string> heard) : ISpeechEngine
    {
        public int Calls;
        public Task LoadAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(heard());
        }
    }

    /// <summary>
    /// The char before the caret decides whether a leading space is added when pasting.
    /// </summary>
    sealed class Screen(char? before) : IFocusReader
    {
        public Focus Read() => new("notepad.exe", "notes.txt - Notepad");
        public char? CharBeforeCursor() => before;
    }

    sealed class Paste : ITextInserter
    {
        public List<string> Texts { get; } = [];
        public Task InsertAsync(string text, CancellationToken ct = default)
        {
            Texts.Add(text);
            return Task.CompletedTask;
        }
    }

    readonly Key key = new();
    readonly Paste paste = new();
    readonly List<string> events = [];

    /// <summary>
    /// The default 'd' is a letter, so pasted text gets a leading space. The cleaner echoes its
    /// input, and the options fix Australian/British spelling, which is why "color" becomes
    /// "colour".
    /// </summary>
    Dictation Make(Mic mic, Speech speech, bool licensed, char? before = 'd')
    {
        var d = new Dictation(key, mic, speech, new Screen(before), paste, () => new Rules(),
            () => new FakeCleaner((t, _) => Task.FromResult(t)), () => new PipelineOptions { Spelling = Spelling.AustralianBritish },
            () => licensed);
        d.Sound += cue => events.Add(cue.ToString());
        d.Failed += why => events.Add("failed: " + why);
        d.Note += note => events.Add("note: " + note);
        d.Finished += _ => events.Add("finished");
        d.Done += () => events.Add("done");
        d.Start();
        return d;
    }

    [Fact]
    public async Task A_licensed_hold_pastes_the_cleaned_words_after_a_space()
    {
        // 16_000 samples is one second at the 16 kHz rate the engine's parameter name implies.
        var mic = new Mic(new float[16_000]);
        var dictation = Make(mic, new Speech(() => " the color is nice "), licensed: true);
        key.Press();
        key.Release();
        await dictation.Current!;
        // Worked example: " the color is nice " is trimmed, respelled, then given one space
        // because 'd' precedes the caret.
        Assert.Equal(" the colour is nice", Assert.Single(paste.Texts));
        Assert.Equal((1, 1), (mic.Begins, mic.Ends));
        // Notes are filtered out so only the cues and lifecycle are compared: Start on press, Stop
        // on release, then finished, then done.
        Assert.Equal(["Start", "Stop", "finished", "done"], events.Where(e => !e.StartsWith("note")));
    }

    [Fact]
    public void An_unlicensed_press_fails_and_never_opens_the_microphone()
    {
        var mic = new Mic(new float[16_000]);
        var dictation = Make(mic, new Speech(() => "hello"), licensed: false);
        key.Press();
        key.Release();
        // The licence is checked on press, before the microphone's Begin, and no take is started.
        Assert.Equal((0, 0), (mic.Begins, mic.Ends));
        Assert.Null(dictation.Current);
        Assert.Equal(["failed: EvleRio isn't activated. Open EvleRio and paste your licence key."], events);
    }

    [Fact]
    public async Task A_tap_is_skipped_and_silence_or_a_failure_pastes_nothing()
    {
        var speech = new Speech(() => "hello");
        var dictation = Make(new Mic(new float[3_999]), speech, licensed: true);
        // 3_999 samples is 3999 / 16000 ≈ 0.2499 s, logged as 0.25 s and skipped as a tap without
        // calling the engine.
        await dictation.RunAsync(new float[3_999]);
        Assert.Equal(0, speech.Calls);
        Assert.Contains("note: dictation: 0.25 s, a tap, skipped", events);

        // 8_000 samples is 0.5 s, long enough to transcribe, but a whitespace-only result pastes
        // nothing.
        await Make(new Mic([]), new Speech(() => "  "), licensed: true).RunAsync(new float[8_000]);
        await Make(new Mic([]), new Speech(() => throw new InvalidOperationException("model gone")), licensed: true)
            .RunAsync(new float[8_000]);
        // paste is a shared field, so an empty list means none of the three runs pasted.
        Assert.Empty(paste.Texts);
        Assert.Contains("failed: model gone", events);
        // Done is raised after a skip, an empty result and a failure alike.
        Assert.Equal(3, events.Count(e => e == "done"));
    }

    [Fact]
    public void The_leading_space_rule_follows_the_character_before_the_caret()
    {
        // A letter before the caret adds a space; a space, '(', a comma-led text or an unreadable
        // caret (null) adds none.
        Assert.Equal(" word", Cleanup.WithLeadingSpace("word", 'x'));
        Assert.Equal("word", Cleanup.WithLeadingSpace("word", ' '));
        Assert.Equal("word", Cleanup.WithLeadingSpace("word", '('));
        Assert.Equal(", then", Cleanup.WithLeadingSpace(", then", 'x'));
        Assert.Equal("word", Cleanup.WithLeadingSpace("word", null));
    }
}
