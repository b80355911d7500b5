namespace EvleRio.Core.Platform;

/// <summary>Microphone stream, muted between holds.</summary>
public interface IMicrophone : IDisposable
{
    /// <summary>Opens the stream.</summary>
    void Start();

    /// <summary>Unmutes.</summary>
    void Begin();

    /// <summary>Mutes and returns the hold's audio.</summary>
    float[] End();
}
