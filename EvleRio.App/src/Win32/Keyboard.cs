namespace EvleRio.App.Win32;

public static class Keyboard
{
    /// <summary>
    /// Whether the current layout types some character with AltGr. Right Alt is then AltGr, so it
    /// can't also be the hold key.
    /// </summary>
    public static bool LayoutHasAltGr()
    {
        nint layout = Native.GetKeyboardLayout(0);
        // VkKeyScanEx puts the shift state a character needs in its high byte: 2 is Ctrl, 4 is Alt.
        return Enumerable.Range('!', 0xFF - '!' + 1).Select(c => (char)c).Append('€')
            .Select(c => Native.VkKeyScanEx(c, layout))
            .Any(r => r != -1 && (r >> 8 & 6) == 6);
    }
}
