using System.ComponentModel;
using System.Runtime.InteropServices;
using EvleRio.Core.Platform;

namespace EvleRio.App.Win32;

/// <summary>Pastes through the clipboard, which every app accepts, with a synthetic Ctrl+V.</summary>
public sealed class ClipboardInserter : ITextInserter
{
    public Task InsertAsync(string text, CancellationToken ct = default)
    {
        // Another program may hold the clipboard open for a moment, so the copy is retried.
        System.Windows.Forms.Clipboard.SetDataObject(text, true, 10, 50);
        Native.INPUT[] keys =
        [
            Key(Native.VK_CONTROL, 0), Key(Native.VK_V, 0),
            Key(Native.VK_V, Native.KEYEVENTF_KEYUP), Key(Native.VK_CONTROL, Native.KEYEVENTF_KEYUP),
        ];
        if (Native.SendInput((uint)keys.Length, keys, Marshal.SizeOf<Native.INPUT>()) != keys.Length)
            throw new Win32Exception();
        return Task.CompletedTask;
    }

    private static Native.INPUT Key(ushort vk, uint flags) => new()
    {
        type = Native.INPUT_KEYBOARD,
        u = new Native.InputUnion { ki = new Native.KEYBDINPUT { wVk = vk, dwFlags = flags } },
    };
}
