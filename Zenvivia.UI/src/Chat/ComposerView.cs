using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zenvivia.UI.Design;
using Zenvivia.UI.Voice;

namespace Zenvivia.UI.Chat;

/// <summary>
/// The composer under the conversation, over a <see cref="ComposerState"/>: the field, the files
/// to send (picked or dropped), the chat's folder, mode and screen strip, the model, masking,
/// dictation with its wave, voice mode, and send or stop. Enter sends; Shift+Enter breaks the line.
/// </summary>
public sealed class ComposerView : UserControl
{
	private readonly TextBox field;
	private ComposerState? state;

	public ComposerView()
	{
		field = new TextBox
		{
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			MaxHeight = 220,
			PlaceholderText = "Спросите что-нибудь…",
			BorderThickness = new Thickness(0),
			Background = Brushes.Transparent,
		};
		field.Bind(TextBox.TextProperty, new Binding(nameof(ComposerState.Text)) { Mode = BindingMode.TwoWay });
		field.AddHandler(KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Tunnel);

		var attachments = new ItemsControl
		{
			ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
			ItemTemplate = new FuncDataTemplate<MessageAttachment>((attachment, _) => Chip(attachment)),
		};
		attachments.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ComposerState.Attachments)));
		attachments.Bind(IsVisibleProperty, new Binding(nameof(ComposerState.HasAttachments)));

		var models = new ComboBox { MinWidth = 140, DisplayMemberBinding = new Binding(nameof(ModelChoice.Name)) };
		models.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ComposerState.Models)));
		models.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(ComposerState.SelectedModel)) { Mode = BindingMode.OneWay });
		models.Bind(IsVisibleProperty, new Binding(nameof(ComposerState.ShowsModel)));
		models.SelectionChanged += (_, _) =>
		{
			if (models.SelectedItem is ModelChoice chosen)
				state?.Choose(chosen);
		};

		var masking = new ToggleButton();
		masking.Bind(ContentControl.ContentProperty, new Binding(nameof(ComposerState.MaskingHint)));
		masking.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(ComposerState.IsMaskingOn)) { Mode = BindingMode.OneWay });
		masking.Bind(Button.CommandProperty, new Binding(nameof(ComposerState.ToggleMaskingCommand)));
		masking.Bind(IsVisibleProperty, new Binding(nameof(ComposerState.IsMaskingAvailable)));

		var wave = new DictationWave { Width = 120, Height = 22, VerticalAlignment = VerticalAlignment.Center };
		wave.Bind(DictationWave.LevelsProperty, new Binding("Voice." + nameof(ComposerVoiceState.Levels)));
		wave.Bind(DictationWave.IsRecordingProperty, new Binding("Voice." + nameof(ComposerVoiceState.IsRecording)));
		wave.Bind(IsVisibleProperty, new Binding("Voice." + nameof(ComposerVoiceState.IsRecording)));
		wave[!DictationWave.InkProperty] = new DynamicResourceExtension("Nk.TextTertiary");
		wave[!DictationWave.StrongInkProperty] = new DynamicResourceExtension("Nk.Text");

		var dictate = Round(IconKind.Mic, "Диктовать", "Voice." + nameof(ComposerVoiceState.DictateCommand), nameof(ComposerState.IsDictationAvailable));
		var talk = Round(IconKind.Waveform, "Голосовой режим", "Voice." + nameof(ComposerVoiceState.TalkCommand), nameof(ComposerState.IsVoiceModeAvailable));
		var attach = Round(IconKind.Document, "Приложить файл", nameof(ComposerState.AttachCommand), nameof(ComposerState.IsAttachAvailable));
		var send = Round(IconKind.ChevronRight, "Отправить", nameof(ComposerState.SendCommand), nameof(ComposerState.ShowsSend));
		var stop = Round(IconKind.Stop, "Остановить", nameof(ComposerState.StopCommand), nameof(ComposerState.ShowsStop));

		var tools = new DockPanel { LastChildFill = false };
		foreach (var (control, right) in new (Control, bool)[] { (attach, false), (models, false), (masking, false), (stop, true), (send, true), (talk, true), (dictate, true), (wave, true) })
		{
			DockPanel.SetDock(control, right ? Dock.Right : Dock.Left);
			control.Margin = new Thickness(4, 0);
			tools.Children.Add(control);
		}

		// The folder, the run mode and screen control of this chat, over the composer's own models.
		var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
		strip.Bind(IsVisibleProperty, new Binding(nameof(ComposerState.ShowsStrip)));
		foreach (var (control, model) in new (Control, string)[] { (new Local.FolderStrip(), nameof(ComposerState.LocalWork)), (new Local.ModeMenu(), nameof(ComposerState.LocalWork)), (new Screen.ScreenStripControl(), nameof(ComposerState.ScreenStrip)) })
		{
			control.Bind(DataContextProperty, new Binding(model));
			strip.Children.Add(control);
		}

		var body = new StackPanel { Spacing = 6, Children = { attachments, strip, field, tools } };
		var frame = new Border
		{
			CornerRadius = new CornerRadius(18),
			BorderThickness = new Thickness(1),
			Padding = new Thickness(12, 10),
			Child = body,
		};
		frame[!Border.BackgroundProperty] = new DynamicResourceExtension("Nk.Composer");
		frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("Nk.ComposerStroke");

		DragDrop.SetAllowDrop(frame, true);
		frame.AddHandler(DragDrop.DragOverEvent, (_, drag) =>
		{
			drag.DragEffects = drag.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
			drag.Handled = true;
		});
		frame.AddHandler(DragDrop.DropEvent, (_, drop) =>
		{
			var picked = (drop.DataTransfer.TryGetFiles() ?? []).OfType<IStorageFile>().Select(Picked).ToList();
			if (picked.Count == 0 || state is null) return;
			drop.Handled = true;
			state.Offer(picked);
		});

		Content = frame;
		DataContextChanged += (_, _) =>
		{
			if (state is not null) state.AttachRequested -= PickFiles;
			state = DataContext as ComposerState;
			if (state is not null) state.AttachRequested += PickFiles;
		};
	}

	/// <summary>Puts the caret in the field.</summary>
	public void FocusInput() => field.Focus();

	private void OnFieldKeyDown(object? sender, KeyEventArgs key)
	{
		if (key.Key != Key.Enter || key.KeyModifiers.HasFlag(KeyModifiers.Shift) || state is null)
			return;
		key.Handled = true;
		if (state.SendCommand.CanExecute(null))
			state.SendCommand.Execute(null);
	}

	/// <summary>The system's file picker; the files chosen join the message.</summary>
	private async void PickFiles()
	{
		if (TopLevel.GetTopLevel(this) is not { } top || state is not { } open)
			return;
		var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = "Приложить файлы" });
		if (files.Count > 0)
			open.Offer([.. files.Select(Picked)]);
	}

	private static PickedFile Picked(IStorageFile file) => new(file.Name, async () =>
	{
		await using var stream = await file.OpenReadAsync();
		using var buffer = new MemoryStream();
		await stream.CopyToAsync(buffer);
		return buffer.ToArray();
	});

	private Control Chip(MessageAttachment attachment)
	{
		var remove = new Button { Content = new Icon { Kind = IconKind.Cross, Size = 10 }, Padding = new Thickness(4) };
		remove.Click += (_, _) => state?.Remove(attachment);
		return new Border
		{
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(8, 4),
			Margin = new Thickness(0, 0, 6, 6),
			Child = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children = { new Icon { Kind = attachment.Icon, Size = 14 }, new TextBlock { Text = attachment.Name, VerticalAlignment = VerticalAlignment.Center }, remove },
			},
		};
	}

	private static Button Round(IconKind icon, string name, string command, string visible)
	{
		var button = new Button { Content = new Icon { Kind = icon, Size = 16 }, Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Padding = new Thickness(0) };
		Avalonia.Automation.AutomationProperties.SetName(button, name);
		ToolTip.SetTip(button, name);
		button.Bind(Button.CommandProperty, new Binding(command));
		button.Bind(IsVisibleProperty, new Binding(visible));
		return button;
	}
}
