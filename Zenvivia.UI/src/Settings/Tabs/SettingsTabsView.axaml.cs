/*
 * Pressing the backdrop runs the SettingsTabsModel close command if that model is the DataContext,
 * while presses on the card are swallowed.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Zenvivia.UI.Settings.Tabs;

public partial class SettingsTabsView : UserControl
{
    public SettingsTabsView() => InitializeComponent();

    private void OnBackdropPressed(object sender, PointerPressedEventArgs e)
    { if (DataContext is SettingsTabsModel m) m.CloseCommand.Execute(null); }

    /// <summary>
    /// Marking the press handled stops it bubbling to ancestor handlers, so card clicks don't close
    /// the view.
    /// </summary>
    private void OnCardPressed(object sender, PointerPressedEventArgs e) => e.Handled = true;
}
