namespace EvleRio.Core.Platform;

/// <summary>
/// Speech recognition: load a model, then turn 16 kHz samples into text.
/// </summary>
public interface ISpeechEngine
{
    Task LoadAsync(CancellationToken ct = default);
    Task<string> TranscribeAsync(float[] samples16k, CancellationToken ct = default);
    /// <summary>
    /// Does nothing unless an engine overrides it.
    /// </summary>
    void Warm() { }
}
