using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>
/// A button that shows the chosen option (or the placeholder) and opens the options as a menu.
/// Picking one calls <see cref="Chosen"/>; the owner shows the new choice with <see cref="Show"/>.
/// </summary>
public class MenuPicker : Button
{
    private readonly string placeholder;
    private readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
    private IReadOnlyList<PickerOption> options = [];

    public MenuPicker(string name, string placeholder)
    {
        this.placeholder = placeholder;
        Classes.Add("secondary");
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetName(this, name);
        var chevron = new Icon { Kind = IconKind.ChevronDown, Size = 12, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(chevron, Dock.Right);
        Content = new DockPanel { Children = { chevron, label } };
        label.Text = placeholder;
        Click += (_, _) => Open();
    }

    protected override Type StyleKeyOverride => typeof(Button);

    public Action<string?>? Chosen { get; set; }

    public void Show(IEnumerable<PickerOption> options, string? selected, string? placeholder = null)
    {
        this.options = options.ToList();
        label.Text = this.options.FirstOrDefault(option => option.Id == selected)?.Label ?? placeholder ?? this.placeholder;
    }

    private void Open()
    {
        var menu = new MenuFlyout();
        foreach (var option in options)
        {
            var item = new MenuItem { Header = option.Label };
            item.Click += (_, _) => Chosen?.Invoke(option.Id);
            menu.Items.Add(item);
        }
        menu.ShowAt(this);
    }
}
