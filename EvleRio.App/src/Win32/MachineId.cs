using Microsoft.Win32;

namespace EvleRio.App.Win32;

public static class MachineId
{
    /// <summary>
    /// Windows' own id for this installation. The 64-bit view is asked for because a 32-bit
    /// process would otherwise be sent to a copy of the key that lacks the value.
    /// </summary>
    public static string Id()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
    }
}
