using System.ComponentModel;
using System.Windows.Threading;
using EvleRio.Core;
using EvleRio.Core.Platform;

namespace EvleRio.App.Win32;

/// <summary>
/// Push-to-talk on a right-hand modifier through a low-level keyboard hook. Every key is passed on,
/// so the key keeps working in the app underneath.
/// </summary>
public sealed class HoldKeyHook : IHotkey
{
    private readonly Dispatcher dispatcher;
    // The hook holds only a function pointer, so the delegate is kept here away from the collector.
    private readonly Native.LowLevelKeyboardProc proc;
    private nint hook;
    private bool down;

    public HoldKeyHook(Dispatcher dispatcher, HoldKey key)
    {
        this.dispatcher = dispatcher;
        Key = key;
        proc = OnKey;
    }

    public HoldKey Key { get; set; }

    /// <summary>Whether key events sent by another program count, as a test clip's do.</summary>
    public bool AcceptInjected { get; init; }

    public event Action? Pressed;
    public event Action? Released;

    public void Start()
    {
        hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
        if (hook == 0) throw new Win32Exception();
    }

    private nint OnKey(int code, nint message, ref Native.KBDLLHOOKSTRUCT info)
    {
        var vk = Key == HoldKey.RightControl ? Native.VK_RCONTROL : Native.VK_RMENU;
        if (code >= 0 && info.vkCode == vk && (AcceptInjected || (info.flags & Native.LLKHF_INJECTED) == 0))
        {
            var isDown = message is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
            // A held key repeats its key-down, and only the first one starts a dictation. The
            // events go through the dispatcher so the hook returns at once; Windows drops a hook
            // that is slow to answer.
            if (isDown && !down) dispatcher.BeginInvoke(() => Pressed?.Invoke());
            else if (!isDown && down) dispatcher.BeginInvoke(() => Released?.Invoke());
            down = isDown;
        }
        return Native.CallNextHookEx(hook, code, message, ref info);
    }

    public void Dispose()
    {
        if (hook != 0) Native.UnhookWindowsHookEx(hook);
        hook = 0;
    }
}
