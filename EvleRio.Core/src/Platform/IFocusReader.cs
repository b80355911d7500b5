namespace EvleRio.Core.Platform;

/// <summary>What is under the cursor right now.</summary>
public interface IFocusReader
{
    Focus Read();

    /// <summary>One UTF-16 code unit before the caret, or null if it can't be
    /// had.</summary>
    char? CharBeforeCursor();
}
