/*
 * Pairs a candidate name with its on-screen flag, a lowercase letters-and-digits lookup form, and
 * its sound key.
 */
namespace EvleRio.Core.Text;

public sealed class KnownName(string text, bool onScreen)
{
    public string Text { get; } = text;
    public bool OnScreen { get; } = onScreen;
    public string Flat { get; } = new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    public string Key { get; } = Names.SoundKey(text);
}
