using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvleRio.Core;

public sealed record Settings
{
    /// <summary>
    /// Enums are stored as camelCase strings, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions opts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>null means: auto pick — Right Alt for ordinary keyboards, Right Ctrl when the layout produces characters with Alt/⌥ (AltGr-style).</summary>
    public HoldKey? HoldKey { get; init; }
    public string? MicId { get; init; }
    public bool SoundsOff { get; init; } = false;
    public bool LaunchAtLogin { get; init; } = true;
    /// <summary>Whether the cleaning pass may run. Off, the words the recogniser heard are pasted as heard.</summary>
    public bool AiCleanup { get; init; } = true;
    /// <summary>Your spelling preferences, as one value. Default: leave as heard.</summary>
    public Text.Spelling Spelling { get; init; } = new();
    /// <summary>Whether the pill hides between sentences.</summary>
    public bool HidePillWhenIdle { get; init; } = true;

    /// <summary>The hold key to register, given what the keyboard layout outputs when these keys are held.</summary>
    public HoldKey KeyFor(bool layoutHasAltGr) => HoldKey ?? (layoutHasAltGr ? Core.HoldKey.RightControl : Core.HoldKey.RightAlt);

    /// <summary>How these settings show up in the pipeline — one place, so every call site does it the same way.</summary>
    public PipelineOptions Pipeline() => new()
    {
        AllowAI = AiCleanup,
        Spelling = Spelling,
    };

    public static Settings Load(string path)
    {
        // A missing file, bad JSON or a literal null all give the defaults. Other read errors
        // still throw.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), opts) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }
    public void Save(string path)
    {
        // Creates the settings folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over the old one means a failed write never
        // leaves a half-written settings file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, opts));
        File.Move(tmp, path, true);
    }
}
