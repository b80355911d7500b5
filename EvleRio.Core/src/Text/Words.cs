using System.IO.Compression;
using System.Reflection;

namespace EvleRio.Core.Text;

/// <summary>
/// The Unix word list, shipped gzipped as a resource and decoded on first use. Words
/// that start lower case are kept apart from the capitalised names in the list.
/// </summary>
public static class Words
{
    /// <summary>
    /// Decoded once, on first use of any set below. Lazy's default mode also serialises concurrent
    /// first calls. A missing resource throws, and that exception is cached and rethrown on every
    /// later access.
    /// </summary>
    private static readonly Lazy<string[]> all = new(() =>
    {
        using Stream s = (Assembly.GetExecutingAssembly().GetManifestResourceStream("words.gz")
            ?? throw new InvalidOperationException("words.gz is missing from EvleRio.Core"));
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        // Splits on '\n' only, so a list with "\r\n" endings would keep "\r" on each word. Empty
        // entries are removed, which keeps w[0] below in range.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    });

    /// <summary>The words that spell things, with no-one's name attached.</summary>
    public static readonly Lazy<HashSet<string>> Plain = new(() =>
        new HashSet<string>(all.Value.Where(w => char.IsLower(w[0])), StringComparer.Ordinal));

    /// <summary>Every spelling the list knows a word by, names included.</summary>
    public static readonly Lazy<HashSet<string>> English = new(() =>
        new HashSet<string>(all.Value.Select(w => w.ToLowerInvariant()), StringComparer.Ordinal));

    /// <summary>Capitalised forms that have no plain spelling: days, months, people, places</summary>
    public static readonly Lazy<HashSet<string>> ProperNouns = new(() =>
    {
        // Plain is case-sensitive, so a capitalised entry counts only if no lower-case spelling of
        // it is listed: "Mark" stays out when "mark" is listed.
        var lower = Plain.Value;
        var set = new HashSet<string>(all.Value.Where(w => char.IsUpper(w[0]))
                                              .Select(w => w.ToLowerInvariant())
                                              .Where(w => !lower.Contains(w)));
        // The days are always included, whatever the list holds.
        foreach (var m in new[] { "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday" })
            set.Add(m);
        return set;
    });
}
