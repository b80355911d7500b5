using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using EvleRio.Core;
using EvleRio.Core.Platform;
using EvleRio.Core.Text;

namespace EvleRio.App.Win32;

/// <summary>What the foreground window is, read through UI Automation, for the cleanup rules.</summary>
public sealed class FocusReader : IFocusReader
{
    // A chat window can hold thousands of elements; the walk stops here so a dictation isn't held up.
    private const int MaxElements = 400;

    public Focus Read()
    {
        nint window = Native.GetForegroundWindow();
        Native.GetWindowThreadProcessId(window, out uint pid);
        string process = "";
        // The process name, not its path, needs no access to the process, so elevated windows work.
        try { using Process p = Process.GetProcessById((int)pid); process = p.ProcessName.ToLowerInvariant() + ".exe"; }
        catch (Exception) { return new Focus(); }
        try
        {
            AutomationElement root = AutomationElement.FromHandle(window);
            string title = root.Current.Name ?? "";
            List<string> names = Walk(root, Rules.Browsers.Contains(process), out string url);
            string chat = names.Select(Rules.ConversationName).FirstOrDefault(n => n is not null) ?? "";
            List<string> words = names.SelectMany(Names.NameWords).Distinct().ToList();
            return new Focus(process, title, url, chat, words);
        }
        catch (Exception) { return new Focus(process); }
    }

    /// <summary>
    /// The element names, and for a browser its address bar: the first edit box whose value looks
    /// like an address. The browser's own bar comes before the page in the tree.
    /// </summary>
    private static List<string> Walk(AutomationElement root, bool browser, out string url)
    {
        List<string> names = [];
        url = "";
        TreeWalker walker = TreeWalker.ControlViewWalker;
        Stack<AutomationElement> todo = new([root]);
        for (int seen = 0; todo.Count > 0 && seen < MaxElements; seen++)
        {
            AutomationElement e = todo.Pop();
            if (e.Current.Name is { Length: > 0 } name) names.Add(name);
            if (browser && url.Length == 0 && e.Current.ControlType == ControlType.Edit
                && e.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern)
                && ((ValuePattern)pattern).Current.Value is { Length: > 0 } value && value.Contains('.') && !value.Contains(' '))
                url = value;
            for (AutomationElement? child = walker.GetLastChild(e); child is not null; child = walker.GetPreviousSibling(child))
                todo.Push(child);
        }
        return names;
    }

    public char? CharBeforeCursor()
    {
        try
        {
            AutomationElement focused = AutomationElement.FocusedElement;
            if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out object pattern)) return null;
            TextPatternRange[] selection = ((TextPattern)pattern).GetSelection();
            if (selection.Length == 0) return null;
            TextPatternRange before = selection[0].Clone();
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, before, TextPatternRangeEndpoint.Start);
            // Nothing moves at the start of the field, and there is no character to read.
            if (before.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -1) == 0) return null;
            string text = before.GetText(-1);
            return text.Length > 0 ? text[^1] : null;
        }
        catch (Exception) { return null; }
    }
}
