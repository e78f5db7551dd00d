/*
 * Defines a user control whose content comes entirely from its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Screen
{
    public partial class ScreenRequestCard : UserControl
    {
        public ScreenRequestCard()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
