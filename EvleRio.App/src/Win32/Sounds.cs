using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EvleRio.Core;

namespace EvleRio.App.Win32;

/// <summary>
/// Plays the cues in the output device's own format. The output stays open for a while after a
/// cue, so a device that sleeps (Bluetooth headphones) doesn't swallow the start of the next one.
/// </summary>
public sealed class Sounds : IDisposable
{
    private readonly CueStream stream = new();
    private readonly DispatcherTimer sleep = new() { Interval = Tones.AwakeFor };
    private WasapiOut? output;
    private WaveFormat? format;

    public Sounds() => sleep.Tick += (_, _) => Close();

    public bool On { get; set; } = true;

    public void Play(Core.Cue cue)
    {
        if (!On) return;
        // A missing or busy output device costs the cue, never the dictation.
        try
        {
            if (output is null) Open();
            stream.Play(Tones.ForOutput(cue, format!.SampleRate, format.Channels));
            sleep.Stop();
            sleep.Start();
        }
        catch (Exception e) { Log.Write("sounds: " + e.Message); Close(); }
    }

    private void Open()
    {
        using MMDeviceEnumerator enumerator = new();
        MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        using AudioClient client = device.CreateAudioClient();
        WaveFormat mix = client.MixFormat;
        format = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels);
        output = new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
        output.Init(new CueSamples(stream, format));
        output.Play();
    }

    private void Close()
    {
        sleep.Stop();
        output?.Stop();
        output?.Dispose();
        output = null;
    }

    public void Dispose() => Close();

    private sealed class CueSamples(CueStream stream, WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat => format;
        public int Read(Span<float> buffer) => stream.Read(buffer);
    }
}
