/*
 * Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Settings.Tabs;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        InitializeComponent();
    }
}
