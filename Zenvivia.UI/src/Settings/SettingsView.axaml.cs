using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Presses bubbling up to the dimmed backdrop close the overlay.
    /// </summary>
    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Without a SettingsViewModel context, the press does nothing.
        if (DataContext is SettingsViewModel vm)
            vm.CloseCommand.Execute(null);
    }

    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Клик по карточке не должен долетать до бэкдропа — иначе он бы её закрыл.
        e.Handled = true;
    }
}
