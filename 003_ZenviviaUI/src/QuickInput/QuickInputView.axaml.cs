using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;

namespace Zenvivia.UI.QuickInput;

public partial class QuickInputView : UserControl
{
    public QuickInputView()
    {
        InitializeComponent();
        // Tunnel routing runs before the TextBox's own key handling, so Enter is caught before
        // AcceptsReturn inserts a newline.
        Input.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
    }

    public void FocusInput() => Input.Focus();

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not QuickInputViewModel vm) return;

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                vm.DismissCommand.Execute(null);
                break;
            // Shift+Enter stays unhandled, so the TextBox inserts the line break itself.
            case Key.Return when !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                e.Handled = true;
                if (vm.SubmitCommand.CanExecute(null))
                    vm.SubmitCommand.Execute(null);
                break;
        }
    }
}
