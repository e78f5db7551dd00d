using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>The select fields of the agents forms: a drop-down of <see cref="SelectOption"/> kept live.</summary>
internal static class SelectFields
{
    /// <summary>
    /// A drop-down over <paramref name="options"/> showing <paramref name="selected"/> and reporting a
    /// pick to <paramref name="choose"/>. With no matching option it shows <paramref name="empty"/> (or
    /// the placeholder); <paramref name="open"/> runs as the list opens, <paramref name="marked"/>
    /// marks the field while true.
    /// </summary>
    public static Control Select(Live live, Func<IReadOnlyList<SelectOption>> options, Func<string?> selected,
        Action<string?> choose, string name, string placeholder, Func<string?>? empty = null, bool required = false,
        Func<bool>? disabled = null, Action? open = null, Func<bool>? marked = null, bool mono = false)
    {
        // The options themselves are the items, so the closed box shows the chosen label as text rather than a copy of the item.
        var box = new ComboBox { PlaceholderText = placeholder, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            // An empty box and a recycled item build their templates for null.
            ItemTemplate = new FuncDataTemplate<SelectOption?>((option, _) => Item(option)),
            SelectionBoxItemTemplate = new FuncDataTemplate<SelectOption?>((option, _) => new TextBlock { Text = option?.Label }) };
        if (mono) box.FontFamily = new FontFamily("Consolas, Menlo, monospace");
        if (required) box.Classes.Add("required");
        AutomationProperties.SetName(box, name);
        IReadOnlyList<SelectOption> shown = [];
        // Set while the box is brought in line with the model, so that does not count as a pick.
        var isSyncing = false;
        box.SelectionChanged += (_, _) =>
        {
            if (isSyncing || box.SelectedIndex < 0 || box.SelectedIndex >= shown.Count) return;
            choose(shown[box.SelectedIndex].Id);
        };
        if (open is not null) box.DropDownOpened += (_, _) => open();
        live.Add(() =>
        {
            isSyncing = true;
            try
            {
                var next = options();
                if (!next.SequenceEqual(shown))
                {
                    shown = next;
                    box.ItemsSource = next;
                }
                var id = selected();
                var index = id is null ? -1 : shown.ToList().FindIndex(option => option.Id == id);
                box.SelectedIndex = index;
                box.PlaceholderText = index < 0 ? empty?.Invoke() ?? placeholder : placeholder;
                box.IsEnabled = disabled?.Invoke() != true;
                box.Classes.Set("marked", marked?.Invoke() == true);
            }
            finally
            {
                isSyncing = false;
            }
        });
        return box;
    }

    private static Control Item(SelectOption? option) => option?.Caption is { Length: > 0 } caption
        ? new StackPanel { Children = { new TextBlock { Text = option.Label }, new TextBlock { Text = caption, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap } } }
        : new TextBlock { Text = option?.Label };
}
