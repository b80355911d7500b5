/*
 * Adds or removes one string value under the current user's Run key, and reports it as on only
 * when that value exists as a string.
 */
using Microsoft.Win32;

namespace EvleRio.App.Win32;

/// <summary>The current user's Run entry, which starts EvleRio quietly at sign-in.</summary>
public static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "EvleRio";

    public static bool On
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
        set
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Quoting keeps a path with spaces as one command; DeleteValue with false does nothing
            // when the value is already gone.
            if (value) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue(Name, false);
        }
    }
}
