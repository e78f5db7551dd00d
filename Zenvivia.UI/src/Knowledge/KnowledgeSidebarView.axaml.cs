/*
 * Backs a user control whose content is built from its XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSidebarView : UserControl
{
	public KnowledgeSidebarView()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
