using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace Zenvivia.UI.Design;

/// <summary>A single-choice menu field: picking an option hands its value to <see cref="OnSelect"/>.</summary>
public sealed class MenuField : MenuFieldBase
{
    private IReadOnlyList<MenuOption> options = [];
    private string? selection;

    public MenuField() => Refresh();

    public IReadOnlyList<MenuOption> Options { get => options; set { options = value; Refresh(); } }

    public string? Selection { get => selection; set { selection = value; Refresh(); } }

    public Action<string>? OnSelect { get; set; }

    /// <summary>A value with no matching option shows as the raw value.</summary>
    protected override string? Summary => selection is null
        ? null
        : Options.FirstOrDefault(option => option.Value == selection)?.Label ?? (selection.Length == 0 ? null : selection);

    protected override IEnumerable<MenuItem> MenuItems() => Options.Select(option => new MenuItem
    {
        Header = option.Label,
        ToggleType = MenuItemToggleType.Radio,
        IsChecked = option.Value == selection,
        IsEnabled = !option.IsDisabled,
        Command = new Command(() => OnSelect?.Invoke(option.Value)),
    });
}
