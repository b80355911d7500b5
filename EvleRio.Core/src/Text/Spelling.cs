namespace EvleRio.Core.Text;

/// <summary>Australian / British or American spelling. Australian / British is the default.</summary>
public enum Spelling { AustralianBritish, American }
