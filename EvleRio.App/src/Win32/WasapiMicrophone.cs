/*
 * Captures audio from a WASAPI endpoint, converts each buffer to 16 kHz mono and feeds a recorder,
 * with Begin and End marking the span to return. A chosen device id is remembered and used on
 * Start, falling back to the default communications microphone. Level events report loudness only
 * between Begin and End. A test clip can replace what End returns.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EvleRio.Core;
using EvleRio.Core.Platform;

namespace EvleRio.App.Win32;

public sealed record MicChoice(string Id, string Name, bool Bluetooth);

public sealed class WasapiMicrophone : IMicrophone
{
    private readonly Recorder recorder = new(4800);
    private WasapiCapture? capture;
    private bool recording;
    public string DeviceName { get; private set; } = "";
    public string? DeviceId { get; private set; }

    public WasapiMicrophone(string? deviceId = null) => DeviceId = deviceId;

    /// <summary>
    /// Lists active capture endpoints, each flagged for Bluetooth by a name and instance-id test.
    /// </summary>
    public static List<MicChoice> List()
    {
        using MMDeviceEnumerator enumerator = new();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new MicChoice(d.ID, d.FriendlyName, LooksBluetooth(d)))
            .ToList();
    }

    private static bool LooksBluetooth(MMDevice d)
    {
        string name = d.FriendlyName;
        string parent = "";
        // Reading InstanceId may throw. A failure leaves only the name tests to decide.
        try { parent = d.InstanceId ?? ""; } catch { }
        return parent.Contains("BTHENUM", StringComparison.OrdinalIgnoreCase)
            || parent.Contains("BTHHFENUM", StringComparison.OrdinalIgnoreCase)   // Hands-Free profile
            || name.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase)
            || name.Contains("AirPods", StringComparison.OrdinalIgnoreCase);
    }

    /// Picks a microphone by id. Empty or unknown means the system default.
    public void Use(string? deviceId)
    {
        DeviceId = deviceId;
        // Restarts only when a capture is running. Otherwise the id waits for the next Start.
        if (capture is not null) Start();
    }

    public void Start()
    {
        // Releases any previous capture first, so calling Start again switches devices instead of
        // stacking captures.
        Stop();
        using MMDeviceEnumerator enumerator = new();
        MMDevice? device = null;
        if (DeviceId is not null)
        {
            // The remembered device may be unplugged or disabled. Fall back rather than fail.
            try { device = enumerator.GetDevice(DeviceId); if (device.State != DeviceState.Active) device = null; }
            catch { device = null; }
        }
        device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        DeviceName = device.FriendlyName;
        Log.Write($"mic: {DeviceName}");

        WasapiCapture wasapi = new(device);
        WaveFormat format = wasapi.WaveFormat;
        // Float samples are detected either from the plain encoding or from the extensible
        // subformat.
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible ex && ex.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        Log.Write($"mic format: {format.SampleRate} Hz, {format.Channels} ch, {format.BitsPerSample} bit{(isFloat ? " float" : "")}");

        wasapi.DataAvailable += (_, e) =>
        {
            float[] mono = Audio.ToMono(e.Buffer.AsSpan(0, e.BytesRecorded), format.Channels, format.BitsPerSample, isFloat);
            float[] f16k = Audio.To16k(mono, format.SampleRate);
            // Every converted buffer reaches the recorder, even outside Begin and End. Only the
            // Level event depends on recording.
            recorder.Feed(f16k);
            if (recording) Level?.Invoke(Audio.Level(f16k));
        };
        wasapi.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) Log.Write("mic stopped: " + e.Exception.Message);
        };
        wasapi.StartRecording();
        capture = wasapi;
    }

    public void Begin()
    {
        recorder.Begin();
        recording = true;
    }

    /// When set to an existing wav file, End() returns that instead of the
    /// microphone recording.
    public string? TestClip { get; set; }

    public float[] End()
    {
        recording = false;
        float[] live = recorder.End();
        string? clip = TestClip;
        // recorder.End still runs when the clip replaces its result.
        return clip is not null && File.Exists(clip) ? Wav.Read(clip) : live;
    }

    public event Action<float>? Level;

    private void Stop()
    {
        capture?.StopRecording();
        capture?.Dispose();
        // Set to null so a later Use does not try to restart a disposed capture.
        capture = null;
    }

    public void Dispose() => Stop();
}
