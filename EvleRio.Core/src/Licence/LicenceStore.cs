/*
 * Keeps LicenceState as JSON at a caller-given path. A missing file, a JSON null or malformed JSON
 * each load as a fresh default state; other read errors propagate.
 */
using System.Text.Json;

namespace EvleRio.Core.Licence;

/// <summary>Persisted client-side licence state.</summary>
public static class LicenceStore
{
    public static LicenceState Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new LicenceState();
            return JsonSerializer.Deserialize<LicenceState>(File.ReadAllText(path)) ?? new LicenceState();
        }
        catch (JsonException) { return new LicenceState(); }
    }

    public static void Save(LicenceState s, string path)
    {
        // Creates any missing parent folders so a first save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(s, opts));
    }

    static readonly JsonSerializerOptions opts = new() { WriteIndented = true };
}
