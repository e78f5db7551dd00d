using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Collapsible region with a header button that toggles its content and chevron. The expansion
/// state lives in a one-element array the caller may share, so it can outlive the control.
/// </summary>
internal sealed class DisclosureSection : StackPanel
{
    private readonly Control content;
    private readonly bool[] state;
    private readonly Button header;
    private readonly Icon chevron = Ui.Icon("chevron.right", 12, "TextSecondary", 1.6);

    public DisclosureSection(string title, Control content, bool[]? state = null)
    {
        this.content = content;
        // Without a shared array each section starts collapsed and forgets its state when rebuilt.
        // A shared array keeps it across rebuilds.
        this.state = state ?? new bool[1];
        Spacing = 12;

        chevron.Width = 12;
        Button button = new Button
        {
            Classes = { "czPlain" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Ui.Line(6,
                chevron,
                Ui.Text(title, "labelStrong", "TextStrong"))
        };
        button.Command = new Command(() =>
        {
            this.state[0] = !this.state[0];
            Apply();
        });
        header = Ui.Named(button, title);
        Children.Add(header);
        Children.Add(content);
        // Runs once at construction so the content, chevron and help text match the starting state
        // before the first toggle.
        Apply();
    }

    public bool IsExpanded => state[0];

    private void Apply()
    {
        content.IsVisible = state[0];
        Symbol.SetName(chevron, state[0] ? "chevron.down" : "chevron.right");
        AutomationProperties.SetHelpText(header, state[0] ? "раскрыто" : "свёрнуто");
    }
}
