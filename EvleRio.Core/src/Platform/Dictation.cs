using System.Diagnostics;
using EvleRio.Core.Text;

namespace EvleRio.Core.Platform;

/// <summary>
/// One dictation, from hold to paste. The platform supplies five pieces:
/// the hotkey, the microphone, the speech engine, the focus reader and the
/// text inserter. Everything between them is here, so there is exactly one
/// route from speech to the user's app.
/// </summary>
public sealed class Dictation
{
    readonly IHotkey hotkey;
    readonly IMicrophone mic;
    readonly ISpeechEngine speech;
    readonly IFocusReader focus;
    readonly ITextInserter inserter;
    readonly Func<Rules> rules;
    readonly Func<IServerCleaner> cleaner;
    readonly Func<PipelineOptions> options;
    readonly Func<bool> licensed;

    public event Action<Cleaned>? Finished;
    public event Action<string>? Failed;
    public event Action<Cue>? Sound;
    public event Action? Done;
    public event Action<string>? Note;

    public Dictation(IHotkey hotkey, IMicrophone mic, ISpeechEngine speech,
        IFocusReader focus, ITextInserter inserter,
        Func<Rules> rules, Func<IServerCleaner> cleaner, Func<PipelineOptions> options,
        Func<bool> licensed)
    {
        this.hotkey = hotkey;
        this.mic = mic;
        this.speech = speech;
        this.focus = focus;
        this.inserter = inserter;
        this.rules = rules;
        this.cleaner = cleaner;
        this.options = options;
        this.licensed = licensed;
    }

    /// <summary>The dictation in flight, so a test can wait for it.</summary>
    public Task? Current { get; private set; }

    /// <summary>Start listening for the hotkey.</summary>
    public void Start()
    {
        hotkey.Pressed += OnPressed;
        hotkey.Released += OnReleased;
        hotkey.Start();
    }

    void OnPressed()
    {
        // No licence, no microphone. The message says where to go next.
        if (!licensed())
        {
            Failed?.Invoke("EvleRio isn't activated. Open EvleRio and paste your licence key.");
            return;
        }
        mic.Begin();
        Sound?.Invoke(Cue.Start);
        speech.Warm();
    }

    void OnReleased()
    {
        // A refused press never began the microphone, so its release must not end it either.
        if (!licensed()) return;
        var samples = mic.End();
        Sound?.Invoke(Cue.Stop);
        Current = RunAsync(samples);
    }

    public async Task RunAsync(float[] samples)
    {
        var clock = Stopwatch.StartNew();
        // Samples are taken as 16 kHz audio, so 32,000 samples log as 2.0 s.
        var heard = samples.Length / (double)Audio.Rate;
        try
        {
            // At 16 kHz, 4,000 samples is a quarter second. Anything shorter is a tap, not speech,
            // and nothing is sent to the speech engine.
            if (samples.Length < 4_000)
            {
                Note?.Invoke($"dictation: {heard:0.00} s, a tap, skipped");
                return;
            }
            // Focus is read before the slow transcription, so cleanup targets the app that was in
            // front when the key came up.
            var front = focus.Read();
            var raw = (await speech.TranscribeAsync(samples)).Trim();
            var speechMs = clock.ElapsedMilliseconds;
            if (raw.Length == 0)
            {
                Note?.Invoke($"dictation: {heard:0.0} s audio, speech {speechMs} ms, heard nothing");
                return;
            }
            var result = await Pipeline.FinishAsync(raw, rules(), cleaner(), front, options());
            // Cleanup time is total elapsed minus speech time. For example, 1,300 ms so far less
            // 900 ms of speech gives 400 ms.
            var cleanMs = clock.ElapsedMilliseconds - speechMs;
            var text = Cleanup.WithLeadingSpace(result.Text, focus.CharBeforeCursor());
            await inserter.InsertAsync(text);
            Note?.Invoke($"dictation: {heard:0.0} s audio in {front.Process}, speech {speechMs} ms, " +
                         $"cleanup {cleanMs} ms, pasted at {clock.ElapsedMilliseconds} ms, {text.Length} chars");
            Finished?.Invoke(result);
        }
        catch (Exception ex)
        {
            // Only the exception type goes to the log. The message goes to the user through
            // Failed.
            Note?.Invoke($"dictation: failed after {clock.ElapsedMilliseconds} ms: {ex.GetType().Name}");
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            // Done fires on every path, including a skipped tap, empty speech and a failure.
            Done?.Invoke();
        }
    }
}
