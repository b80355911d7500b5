namespace EvleRio.Core.Text;

/// <summary>US or UK spelling. British is the default.</summary>
public enum Spelling { British, American }
