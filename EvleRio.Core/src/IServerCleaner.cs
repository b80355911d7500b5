namespace EvleRio.Core;

/// <summary>Cleans up transcribed text on the server.</summary>
public interface IServerCleaner
{
    Task<string> CleanAsync(string text, string style,
        IReadOnlyList<string> vocabulary, CancellationToken ct);
}
