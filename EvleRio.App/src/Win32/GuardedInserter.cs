using EvleRio.Core.Platform;

namespace EvleRio.App.Win32;

/// <summary>
/// Waits for the user's modifier keys to come up before pasting, so a held Alt or Ctrl doesn't
/// turn Ctrl+V into another shortcut. One insert runs at a time.
/// </summary>
public sealed class GuardedInserter(ITextInserter inner) : ITextInserter
{
    private static readonly ushort[] modifiers =
        [Native.VK_SHIFT, Native.VK_CONTROL, Native.VK_MENU, Native.VK_LWIN, Native.VK_RWIN];
    private readonly SemaphoreSlim one = new(1, 1);

    public async Task InsertAsync(string text, CancellationToken ct = default)
    {
        await one.WaitAsync(ct);
        try
        {
            // Past two seconds the paste goes ahead anyway, rather than never.
            for (int waited = 0; waited < 2000 && modifiers.Any(k => (Native.GetAsyncKeyState(k) & 0x8000) != 0); waited += 20)
                await Task.Delay(20, ct);
            await inner.InsertAsync(text, ct);
        }
        finally { one.Release(); }
    }
}
