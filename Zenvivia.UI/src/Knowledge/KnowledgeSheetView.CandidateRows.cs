/*
 * Builds in code the controls for a row group panel and for one candidate row. The row is a
 * full-width toggle button whose "on" class, command, enabled state, tooltip and accessibility
 * text all bind to properties of a CandidateRow data context. Inside it, a DockPanel puts a badge
 * on the right, shown only while the row is sent, a letter avatar on the left, and the title in
 * the space between.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSheetView : UserControl
{
	private partial class Templates
	{
		public static object Build_8(IServiceProvider services)
		{
			return new RowGroupPanel();
		}

		public static object Build_9(IServiceProvider services)
		{
			var button = new Button();
			button.Classes.Add("kbCheck");
			button.BindClass("on", new Binding(nameof(CandidateRow.On)), null);
			button.Height = 44.0;
			button.Padding = new Thickness(12.0, 0.0, 12.0, 0.0);
			button.HorizontalAlignment = HorizontalAlignment.Stretch;
			button.Bind(Button.CommandProperty, new Binding(nameof(CandidateRow.ToggleCommand)));
			button.Bind(InputElement.IsEnabledProperty, new Binding(nameof(CandidateRow.CanToggle)));
			button.Bind(ToolTip.TipProperty, new Binding(nameof(CandidateRow.Title)));
			button.Bind(AutomationProperties.NameProperty, new Binding(nameof(CandidateRow.Title)));
			button.Bind(AutomationProperties.HelpTextProperty, new Binding(nameof(CandidateRow.ToggleTitle)));

			var dock = new DockPanel();
			button.Content = dock;

			var badge = new Badge();
			dock.Children.Add(badge);
			DockPanel.SetDock(badge, Dock.Right);
			badge.Text = "Доступ уже выдан";
			badge.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
			badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(CandidateRow.IsSent)));

			var avatar = new LetterAvatar();
			dock.Children.Add(avatar);
			DockPanel.SetDock(avatar, Dock.Left);
			avatar.Bind(LetterAvatar.TextProperty, new Binding(nameof(CandidateRow.Initials)));
			avatar.Size = 24.0;
			avatar.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);

			// The label is added last and has no dock set, so the DockPanel gives it the space
			// left over after the badge and avatar.
			var label = new TextBlock();
			dock.Children.Add(label);
			label.Classes.Add("label");
			label.Bind(TextBlock.TextProperty, new Binding(nameof(CandidateRow.Title)));
			// The foreground follows the "Nk.Text" resource through an observable, so the colour
			// updates when that resource changes.
			label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Nk.Text"));
			// Long titles are cut off with an ellipsis, and the tooltip still shows the full
			// title.
			label.TextTrimming = TextTrimming.CharacterEllipsis;
			label.VerticalAlignment = VerticalAlignment.Center;

			return button;
		}
	}
}
