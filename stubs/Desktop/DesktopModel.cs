// Part of the stand-in for the Windows desktop behind screen control (a stand-in, not a real desktop):
// the programs, windows and elements it holds.
using Zenvivia.Core.Screen;

namespace Zenvivia.StubDesktop;

/// <summary>A program the stand-in desktop knows: installed always, running while it has a process id.</summary>
public sealed class DesktopProgram(string bundleId, string name)
{
    public string BundleId { get; } = bundleId;
    public string Name { get; } = name;
    public int Pid { get; internal set; }
    public bool IsRunning => Pid != 0;
}

/// <summary>One element of a window's tree. Its frame is relative to the window's top-left corner.</summary>
public sealed class DesktopElement(string role, string? title = null)
{
    private static long next = 1;

    public ulong Id { get; } = (ulong)Interlocked.Increment(ref next);
    public string Role { get; set; } = role;
    public string? Subrole { get; set; }
    public string? Title { get; set; } = title;
    public string? Value { get; set; }
    public string? Url { get; set; }
    public string? Placeholder { get; set; }
    public ScreenRect Frame { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsSelected { get; set; }
    public List<string> Actions { get; } = [];
    public List<DesktopElement> Children { get; } = [];
    public DesktopElement? Parent { get; private set; }
    public DesktopWindow? Window { get; internal set; }
    /// <summary>How often the element was pressed, by an accessibility action or by a click.</summary>
    public int Presses { get; set; }

    public bool IsTextInput => Role is "AXTextField" or "AXTextArea" or "AXComboBox" or "AXSearchField";
    public bool IsSecure => Subrole == "AXSecureTextField";

    public DesktopElement Add(DesktopElement child)
    {
        child.Parent = this;
        Children.Add(child);
        return this;
    }

    public IEnumerable<DesktopElement> SelfAndDescendants() => Children.SelectMany(child => child.SelfAndDescendants()).Prepend(this);

    /// <summary>What pressing does: a check box or switch flips, anything else counts the press.</summary>
    internal void Press()
    {
        Presses++;
        if (Role is "AXCheckBox" or "AXRadioButton") Value = Value == "1" ? "0" : "1";
    }
}

/// <summary>A top-level window: its id, owner, title, frame and element tree (the root is an AXWindow).</summary>
public sealed class DesktopWindow
{
    public DesktopWindow(uint id, DesktopProgram program, string title, ScreenRect frame)
    {
        Id = id;
        Program = program;
        Title = title;
        Frame = frame;
        Root = new DesktopElement("AXWindow", title) { Frame = new ScreenRect(0, 0, frame.Width, frame.Height) };
        Root.Window = this;
    }

    public uint Id { get; }
    public DesktopProgram Program { get; }
    public string Title { get; set; }
    public ScreenRect Frame { get; set; }
    public DesktopElement Root { get; }
    public DesktopElement? MenuBar { get; private set; }

    /// <summary>Adds an element under the root (or under a given parent) and returns it.</summary>
    public DesktopElement Add(DesktopElement element, DesktopElement? parent = null)
    {
        (parent ?? Root).Add(element);
        foreach (var item in element.SelfAndDescendants()) item.Window = this;
        return element;
    }

    public DesktopElement AddMenuBar(params string[] items)
    {
        MenuBar = new DesktopElement("AXMenuBar") { Window = this };
        foreach (var item in items)
            MenuBar.Add(new DesktopElement("AXMenuBarItem", item) { Window = this, Actions = { "AXPress" } });
        return MenuBar;
    }

    public ScreenRect Global(DesktopElement element) => element.Frame.OffsetBy(Frame.MinX, Frame.MinY);

    /// <summary>The deepest element whose frame holds the global point.</summary>
    public DesktopElement? ElementAt(ScreenPoint point)
    {
        DesktopElement? found = null;
        var current = Root;
        while (current is not null && Global(current).Contains(point))
        {
            found = current;
            current = current.Children.LastOrDefault(child => Global(child).Contains(point));
        }
        return found;
    }
}
