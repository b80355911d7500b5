namespace EvleRio.Core.Platform;

/// <summary>Puts text at the caret.</summary>
public interface ITextInserter
{
    Task InsertAsync(string text, CancellationToken ct = default);
}
