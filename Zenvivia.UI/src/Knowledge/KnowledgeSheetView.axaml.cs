/*
 * Avalonia user control whose constructor only builds its XAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.Templates;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSheetView : UserControl
{
    public KnowledgeSheetView()
    {
        // Runs in the constructor so the declared child controls exist once construction returns.
        InitializeComponent();
    }
}
