using Avalonia.Controls;

namespace Zenvivia.UI.SignIn;

/// <summary>
/// Окно первого входа. Главный жест — кнопка входа. Адрес сервера — узкая поправка под ней,
/// раскрывается кнопкой-переключателем (ветка ниже).
/// </summary>
public partial class SignInView : UserControl
{
    public SignInView()
    {
        // Loads the markup; its compiled bindings expect a SignInViewModel DataContext.
        InitializeComponent();
    }
}
