// Stand-in for the sherpa-onnx .NET package (org.k2fsa.sherpa.onnx), which the registries here
// don't serve. It has only the members ParakeetSpeech calls. It checks the model files as the real
// recognizer would, but it recognises no speech: every result is empty. On Windows the real
// package takes its place.
namespace SherpaOnnx;

public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig() { }
    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public struct OfflineModelConfig
{
    public OfflineModelConfig() { }
    public OfflineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string ModelType = "";
}

public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig() { }
    public OfflineModelConfig ModelConfig = new();
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var file in new[] { model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens })
            if (!File.Exists(file)) throw new FileNotFoundException($"model file not found: {file}", file);
        if (File.ReadAllLines(model.Tokens).Length == 0) throw new InvalidDataException($"no tokens in {model.Tokens}");
    }

    public OfflineStream CreateStream() => new();

    /// <summary>A stand-in decodes nothing, so the stream's result stays empty.</summary>
    public void Decode(OfflineStream stream) => stream.Result = new OfflineRecognizerResult("");

    public void Dispose() { }
}

public sealed class OfflineStream : IDisposable
{
    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void AcceptWaveform(int sampleRate, float[] samples) { }

    public void Dispose() { }
}

public sealed class OfflineRecognizerResult(string text)
{
    public string Text { get; } = text;
}
