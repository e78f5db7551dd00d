using System;
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zenvivia.UI.Design;

/// <summary>
/// A button that shows a summary of its choice (or the placeholder) and opens its menu items. Subclasses
/// say what the summary is and which items the menu holds, and call <see cref="Refresh"/> after a change.
/// </summary>
public abstract class MenuFieldBase : Button
{
    private readonly TextBlock summary = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private string? placeholder;
    private bool isCompact;

    protected MenuFieldBase()
    {
        Classes.Add("secondary");
        Classes.Add("menuField");
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var chevron = new Icon { Kind = IconKind.ChevronDown, Size = 12, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(chevron, Dock.Right);
        Content = new DockPanel { Children = { chevron, summary } };
        Click += (_, _) =>
        {
            var menu = new MenuFlyout();
            foreach (var item in MenuItems())
                menu.Items.Add(item);
            menu.ShowAt(this);
        };
    }

    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>The text that stands for the current choice; null shows the placeholder.</summary>
    protected abstract string? Summary { get; }

    protected abstract IEnumerable<MenuItem> MenuItems();

    public string? Placeholder
    {
        get => placeholder;
        set { placeholder = value; Refresh(); }
    }

    /// <summary>The smaller form used in toolbars and rows.</summary>
    public bool IsCompact
    {
        get => isCompact;
        set { isCompact = value; Classes.Set("compact", value); }
    }

    public string? AccessibilityLabel
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }

    protected void Refresh()
    {
        var text = Summary;
        summary.Text = text ?? Placeholder;
        summary.Opacity = text is null ? 0.6 : 1;
    }
}
