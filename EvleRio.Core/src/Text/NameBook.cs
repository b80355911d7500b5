namespace EvleRio.Core.Text;

/// <summary>
/// Words that never get a lower case first letter in a texter. There is no
/// dictionary of every word in English, so these are the building blocks:
/// <see cref="Words.ProperNouns"/>, words from the active term dictionary
/// and words from contacts.
/// </summary>
public sealed class NameBook
{
    private readonly HashSet<string> terms;
    private readonly HashSet<string> contactWords;

    public NameBook(IEnumerable<string> terms, IEnumerable<Person> contacts)
    {
        // Multi-word terms are stored word by word and lower-cased, so every word of a term blocks
        // lowering.
        this.terms = terms
            .SelectMany(t => t.ToLowerInvariant().Split(' ', '\n'))
            .Where(t => t.Length > 0)
            .ToHashSet();
        contactWords = contacts
            .SelectMany(p => p.Name.ToLowerInvariant().Split(' '))
            .ToHashSet();
    }

    public bool IsName(string core)
    {
        // The part before an apostrophe covers "I'm" and "Sam's"; the whole word covers a name
        // that holds one, such as "D'arcy".
        var w = core.ToLowerInvariant();
        var t = w.Split('\'')[0];
        return t == "i" || Words.ProperNouns.Value.Contains(t) || terms.Contains(t) ||
               contactWords.Contains(t) || terms.Contains(w) || contactWords.Contains(w);
    }

    public static readonly NameBook Empty = new([], []);
}
