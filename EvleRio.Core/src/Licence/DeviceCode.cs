using System.Security.Cryptography;
using System.Text;

namespace EvleRio.Core.Licence;

/// <summary>
/// A short code for a stable machine id, so the licence server can count
/// devices without the raw id ever leaving the machine.
/// </summary>
public static class DeviceCode
{
    /// <summary>
    /// The "evlerio:" prefix ties the hash to this app. Only the first 12 hex characters, 48 bits of
    /// the digest, are kept.
    /// </summary>
    public static string From(string machineId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("evlerio:" + machineId)))
               .ToLowerInvariant()[..12];
}
