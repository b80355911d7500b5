namespace EvleRio.Core;

/// <summary>Push-to-talk audio cues.</summary>
public enum Cue
{
    Start, Stop, Cancel,
}
