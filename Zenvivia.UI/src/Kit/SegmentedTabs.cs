/*
 * Keeps one value, Selection, in step with a row of toggle containers, one per item. When a user
 * checks a container, its Id is written into Selection. Any change to Selection, and every newly
 * prepared container, re-marks all realized containers so that only those whose Id matches stay
 * checked. The _syncing flag covers the spans where the control sets IsChecked itself, so those
 * changes are not fed back into Selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Zenvivia.UI.Kit;

/// <summary>
/// Выбор одного из немногих видов переключателями, а не вкладками.
/// </summary>
public class SegmentedTabs : ItemsControl
{
    /// <summary>
    /// Two-way by default, so a binding with no mode still writes a clicked tab's Id back to its
    /// source.
    /// </summary>
    public static readonly StyledProperty<object?> SelectionProperty =
        AvaloniaProperty.Register<SegmentedTabs, object?>(
            nameof(Selection),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// True only while Mark or Sync set IsChecked. OnTabChecked reads it to ignore those bubbling
    /// events.
    /// </summary>
    private bool _syncing;

    public SegmentedTabs() =>
        // Контейнер каждого пункта — ToggleButton. Его IsCheckedChanged всплывает сюда, поэтому
        // одного обработчика хватает на все пункты.
        AddHandler(ToggleButton.IsCheckedChangedEvent, OnTabChecked);

    public object? Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    /// <summary>
    /// Items that are already SegmentedTab serve as their own containers; any other item gets a new
    /// SegmentedTab.
    /// </summary>
    protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey) =>
        NeedsContainer<SegmentedTab>(item, out recycleKey);

    protected override Control CreateContainerForItemOverride(
        object? item,
        int index,
        object? recycleKey) =>
        new SegmentedTab();

    protected override void PrepareContainerForItemOverride(
        Control container,
        object? item,
        int index)
    {
        base.PrepareContainerForItemOverride(container, item, index);

        if (container is not SegmentedTab tab)
            return;

        // Only Tab records fill the container. Here IsDisabled is inverted into IsEnabled, and
        // other item types leave these fields unassigned.
        if (item is Tab { } model)
        {
            tab.Id = model.Id;
            tab.Title = model.Title;
            tab.Badge = model.Badge;
            tab.IsEnabled = !model.IsDisabled;
        }

        // Setting IsChecked raises the bubbling event, so the guard stops this mark from being
        // read as a user selection.
        _syncing = true;
        try
        {
            Mark(tab);
        }
        finally
        {
            _syncing = false;
        }

        Sync();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Every Selection change, including one made by OnTabChecked, re-marks all tabs. This is
        // what unchecks the tab selected before.
        if (change.Property == SelectionProperty)
            Sync();
    }

    private IEnumerable<SegmentedTab> Containers() =>
        GetRealizedContainers()
            .OfType<SegmentedTab>()
            .OrderBy(IndexFromContainer);

    private void OnTabChecked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Отметки, которые ставит сам контрол при синхронизации, выбор не меняют.
        if (_syncing)
            return;

        // Uncheck events are ignored, so Selection is never cleared from here.
        if (e.Source is not SegmentedTab { IsChecked: true } tab)
            return;

        // SetCurrentValue changes the value while keeping any binding on Selection in place.
        SetCurrentValue(SelectionProperty, tab.Id);
    }

    private void Sync()
    {
        _syncing = true;
        try
        {
            foreach (var tab in Containers())
                Mark(tab);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void Mark(SegmentedTab tab)
    {
        var selected = Matches(tab.Id, Selection);
        tab.IsChecked = selected;

        // Выбранный пункт становится активным элементом для TabOnce, чтобы Tab приводил фокус на него.
        if (selected)
            KeyboardNavigation.SetTabOnceActiveElement(this, tab);
    }

    /// <summary>
    /// Идентификаторы совпадают и при разных типах, если их строковые формы равны.
    /// </summary>
    private static bool Matches(object? id, object? selection)
    {
        // A null on either side never matches, so a null Selection leaves every tab unchecked.
        if (id is null || selection is null)
            return false;

        // A boxed int 3 and the string "3" both give "3" under the invariant culture, so they
        // match.
        return Equals(id, selection) ||
               string.Equals(
                   Convert.ToString(id, CultureInfo.InvariantCulture),
                   Convert.ToString(selection, CultureInfo.InvariantCulture),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Пункт переключателя; его <c>Id</c> сравнивается с <see cref="Selection" />.
    /// </summary>
    public sealed record Tab(
        object Id,
        string Title,
        int? Badge = null,
        bool IsDisabled = false);
}
