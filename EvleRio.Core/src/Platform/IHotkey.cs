/*
 * Subscribers hear Pressed and Released; Start is its only method besides Dispose.
 */
namespace EvleRio.Core.Platform;

/// <summary>Global push-to-talk trigger.</summary>
public interface IHotkey : IDisposable
{
    event Action Pressed;
    event Action Released;
    void Start();
}
