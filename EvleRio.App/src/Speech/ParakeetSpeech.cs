using EvleRio.Core;
using EvleRio.Core.Platform;
using SherpaOnnx;

namespace EvleRio.Speech;

/// <summary>Offline speech recognition with the Parakeet TDT transducer through sherpa-onnx.</summary>
public sealed class ParakeetSpeech(string modelDir, int threads) : ISpeechEngine
{
    private OfflineRecognizer? recognizer;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        recognizer = await Task.Run(() =>
        {
            OfflineRecognizerConfig config = new();
            config.ModelConfig.Transducer.Encoder = Path.Combine(modelDir, "encoder.int8.onnx");
            config.ModelConfig.Transducer.Decoder = Path.Combine(modelDir, "decoder.int8.onnx");
            config.ModelConfig.Transducer.Joiner = Path.Combine(modelDir, "joiner.int8.onnx");
            config.ModelConfig.Tokens = Path.Combine(modelDir, "tokens.txt");
            config.ModelConfig.NumThreads = threads;
            config.ModelConfig.ModelType = "nemo_transducer";
            OfflineRecognizer loaded = new(config);
            // The first decode is slow while the weights settle into memory; half a second of
            // silence pays for it here rather than in the user's first dictation.
            Decode(loaded, new float[Audio.Rate / 2]);
            return loaded;
        }, ct);
    }

    public Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct = default)
    {
        OfflineRecognizer r = recognizer ?? throw new InvalidOperationException("The speech model isn't loaded.");
        return Task.Run(() => Decode(r, samples16k), ct);
    }

    private static string Decode(OfflineRecognizer r, float[] samples)
    {
        using OfflineStream stream = r.CreateStream();
        stream.AcceptWaveform(Audio.Rate, samples);
        r.Decode(stream);
        return stream.Result.Text;
    }
}
