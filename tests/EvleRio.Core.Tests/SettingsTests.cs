/*
 * Covers Settings: a JSON round trip with camelCase names and enum names, fallback to defaults,
 * the mapping to PipelineOptions, and the hold key chosen by keyboard layout.
 */
using EvleRio.Core.Text;

namespace EvleRio.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_with_enums_as_names()
    {
        using var dir = new TempDir();
        // "new folder" doesn't exist yet, so Save must create it.
        var path = Path.Combine(dir.Path, "new folder", "settings.json");
        var saved = new Settings { HoldKey = HoldKey.RightControl, Spelling = Spelling.American, AiCleanup = false, MicId = "mic-1" };
        saved.Save(path);
        // The file is indented and writes the enum as a camelCase name, not a number.
        Assert.Contains("\"holdKey\": \"rightControl\"", File.ReadAllText(path));
        var loaded = Settings.Load(path);
        Assert.Equal(saved, loaded);
        Assert.False(loaded.Pipeline().AllowAI);
        Assert.Equal(Spelling.American, loaded.Pipeline().Spelling);
    }

    [Fact]
    public void A_missing_broken_or_null_file_gives_the_defaults()
    {
        using var dir = new TempDir();
        Assert.Equal(new Settings(), Settings.Load(dir.File("none.json")));
        // Broken JSON and a literal null both load as defaults rather than throwing.
        foreach (var text in new[] { "{ not json", "null" })
        {
            File.WriteAllText(dir.File("settings.json"), text);
            Assert.Equal(new Settings(), Settings.Load(dir.File("settings.json")));
        }
    }

    [Fact]
    public void The_hold_key_follows_the_layout_unless_chosen()
    {
        // With no key chosen, RightAlt is used unless the layout has AltGr, then RightControl; an
        // explicit choice always wins.
        Assert.Equal(HoldKey.RightAlt, new Settings().KeyFor(layoutHasAltGr: false));
        Assert.Equal(HoldKey.RightControl, new Settings().KeyFor(layoutHasAltGr: true));
        Assert.Equal(HoldKey.RightAlt, new Settings { HoldKey = HoldKey.RightAlt }.KeyFor(layoutHasAltGr: true));
    }
}
