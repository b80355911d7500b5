namespace EvleRio.Core.Text;

/// <summary>Who you are talking to, and how you talk to them.</summary>
public sealed record Person(string Name, string Register);
