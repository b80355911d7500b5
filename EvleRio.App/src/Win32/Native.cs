/*
 * Declares the user32 and kernel32 entry points the app calls, with the structs and constants they
 * take, laid out to match the native definitions so they marshal by value. Window-long access goes
 * through wrappers that pick the 64-bit export or the 32-bit one by pointer size. The keyboard
 * hook, synthetic input, key state and layout lookups are exposed directly.
 */
using System.Runtime.InteropServices;

namespace EvleRio.App.Win32;

/// <summary>The Win32 calls the app makes: window styles, the keyboard hook, input and layouts.</summary>
internal static class Native
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// Extended window style bits, read and written with GWL_EXSTYLE through the window-long
    /// wrappers below.
    /// </summary>
    public const int WS_EX_NOACTIVATE = 0x08000000;

    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x100;
    public const int WM_SYSKEYDOWN = 0x104;
    /// <summary>
    /// Set in a hook event's flags when the key event was synthesized, as SendInput does, rather
    /// than typed.
    /// </summary>
    public const uint LLKHF_INJECTED = 0x10;

    public const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_V = 0x56;
    public const ushort VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_RCONTROL = 0xA3, VK_RMENU = 0xA5;

    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x2;

    /// <summary>
    /// Field order and types must match the native struct, since the hook is handed it by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// The hook callback; when nCode is below zero the event must only be passed on to
    /// CallNextHookEx.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, ref KBDLLHOOKSTRUCT lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    // SendInput checks the size of the whole union, so the mouse member must be there even unused.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    // 32-bit Windows has no GetWindowLongPtr export, only GetWindowLong.
    public static nint GetWindowLongPtr(nint hWnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index);

    /// <summary>
    /// On 32-bit nint is itself 32 bits wide, so the cast to int loses nothing there.
    /// </summary>
    public static nint SetWindowLongPtr(nint hWnd, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : SetWindowLong32(hWnd, index, (int)value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr64(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int GetWindowLong32(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr64(nint hWnd, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    static extern int SetWindowLong32(nint hWnd, int index, int value);

    /// <summary>
    /// SetLastError lets a parameterless Win32Exception report why the call failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint hMod, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, ref KBDLLHOOKSTRUCT lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// Returns how many events were inserted, so a result below count means some were not.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>
    /// The high bit (0x8000) is set while the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    public static extern nint GetKeyboardLayout(uint threadId);

    /// <summary>
    /// Returns -1 when the layout has no key for the character; otherwise the low byte is the key
    /// and the high byte its shift state.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern short VkKeyScanEx(char ch, nint layout);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
}
