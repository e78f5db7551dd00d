/*
 * A multi-select menu field. Each option becomes a checkable menu item that stays open on click. A
 * click reports the would-be selection through OnChange rather than editing Selection. The caller
 * must assign the new list back to Selection, which calls Refresh, for the checks and the summary
 * to follow.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Customization;

internal sealed class MultiMenuField : MenuFieldBase
{
    IReadOnlyList<MenuOption> options = [];
    IReadOnlyList<string> selection = [];

    public MultiMenuField() => Refresh();

    public IReadOnlyList<MenuOption> Options { get => options; set { options = value; Refresh(); } }
    public IReadOnlyList<string> Selection { get => selection; set { selection = value; Refresh(); } }
    public System.Action<IReadOnlyList<string>>? OnChange { get; set; }

    /// <summary>
    /// Joins labels with commas and falls back to the raw value when no option matches. For
    /// example, Selection a and x with only a labelled Apple gives "Apple, x".
    /// </summary>
    protected override string? Summary => Selection.Count == 0
        ? null
        : string.Join(", ", Selection.Select(value => Options.FirstOrDefault(option => option.Value == value)?.Label ?? value));

    protected override IEnumerable<MenuItem> MenuItems() => Options.Select(Toggle);

    MenuItem Toggle(MenuOption option)
    {
        var selected = Selection.Contains(option.Value);
        return new MenuItem
        {
            Header = option.Label,
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = selected,
            IsEnabled = !option.IsDisabled,
            StaysOpenOnClick = true,
            // Edit a copy rather than toggle in place.
            Command = new Command(() =>
            {
                // Checked at click time rather than taken from selected, in case Selection changed
                // after the item was built.
                var was = Selection.Contains(option.Value);
                OnChange?.Invoke(was ? [.. Selection.Where(value => value != option.Value)] : [.. Selection, option.Value]);
            }),
        };
    }
}
