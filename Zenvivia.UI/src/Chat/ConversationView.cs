/*
 * Keeps the chat pane in step with a ShellViewModel, moving its subscriptions whenever the data
 * context changes and hiding the empty-state rows once the chat has content. Feed changes and
 * scroll events share followsBottom: while it is true, new messages and content resizes scroll to
 * the end. A reset, an appended user message or a one-message feed pins it again.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.UI.Design;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Chat;

/// <summary>
/// Middle pane: the auto-scrolling feed, the empty-state hero and the composer.
/// It binds against ShellViewModel only.
/// </summary>
public partial class ConversationView : UserControl
{
	// Keep pinned while settling: programmatic scrolls restyle bubbles after the request.
	private const double BottomSlack = 24;
	private static readonly TimeSpan CopiedMark = TimeSpan.FromSeconds(1.4);

	private ShellViewModel? shell;
	private INotifyCollectionChanged? feed;
	/// <summary>
	/// True while the view counts as pinned to the bottom of the feed.
	/// </summary>
	private bool followsBottom = true;

	public ConversationView()
	{
		InitializeComponent();
		DataContextChanged += (_, _) => Attach(DataContext as ShellViewModel);
		ApplyLayout();
	}

	/// <summary>
	/// Unsubscribing from the previous shell and feed first keeps handlers from piling up; if
	/// Messages does not raise collection events, feed stays null and the view never auto-scrolls
	/// on changes.
	/// </summary>
	private void Attach(ShellViewModel? next)
	{
		if (shell is not null)
		{
			shell.PropertyChanged -= OnShellChanged;
			shell.ComposerFocusRequested -= FocusComposer;
		}
		if (feed is not null)
			feed.CollectionChanged -= OnFeedChanged;

		shell = next;
		feed = next?.Messages as INotifyCollectionChanged;

		if (shell is not null)
		{
			shell.PropertyChanged += OnShellChanged;
			shell.ComposerFocusRequested += FocusComposer;
		}
		if (feed is not null)
			feed.CollectionChanged += OnFeedChanged;

		followsBottom = true;
		ApplyLayout();
	}

	/// <summary>
	/// Posting at Loaded priority defers focusing until pending layout has run.
	/// </summary>
	private void FocusComposer()
		=> Dispatcher.UIThread.Post(Composer.FocusInput, DispatcherPriority.Loaded);

	private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
	{
		// A null property name signals that every property may have changed.
		if (e.PropertyName is nameof(ShellViewModel.IsEmptyChat) or null)
			ApplyLayout();
	}

	private void ApplyLayout()
	{
		// Without a shell the layout counts as empty; row 3 then takes the leftover space and row
		// 4 gets 72 pixels, both collapsing to zero otherwise.
		var empty = shell?.IsEmptyChat ?? true;
		Root.RowDefinitions[3].Height = empty ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
		Root.RowDefinitions[4].Height = new GridLength(empty ? 72 : 0);
	}

	private void OnFeedChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// Only an added user message whose index is the last one counts as a jump, so a reply
		// arriving while the user reads history leaves the position alone.
		var jumpsToFeedEnd = e.Action == NotifyCollectionChangedAction.Reset
			|| (e.Action == NotifyCollectionChangedAction.Add
				&& e.NewItems?[0] is ConversationMessage { IsUser: true }
				&& e.NewStartingIndex == (shell?.Messages.Count ?? 0) - 1);
		if (jumpsToFeedEnd || shell?.Messages.Count == 1)
			followsBottom = true;
		if (followsBottom)
			Dispatcher.UIThread.Post(Feed.ScrollToEnd, DispatcherPriority.Loaded);
	}

	private void OnFeedScrollChanged(object? sender, ScrollChangedEventArgs e)
	{
		// Async previews settle after attach, often without any user interaction.
		if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
		{
			if (followsBottom)
				Feed.ScrollToEnd();
			return;
		}
		// Example: extent 1000, viewport 400, offset 580 gives 580 >= 576, so the view stays
		// pinned.
		if (e.OffsetDelta.Y != 0)
			followsBottom = Feed.Offset.Y >= Feed.Extent.Height - Feed.Viewport.Height - BottomSlack;
	}

	private void OnSuggestionClick(object? sender, RoutedEventArgs e)
	{
		if (sender is Button { DataContext: PromptSuggestion suggestion })
			shell?.Pick(suggestion);
	}

	// The platform clipboard can refuse (sandbox, headless, no permission) — degrade to a no-op
	// rather than crash the chat out.
	private async void OnCopyClick(object? sender, RoutedEventArgs e)
	{
		if (sender is not Button { DataContext: ConversationMessage message, Content: Icon icon })
			return;
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is null)
			return;
		try { await clipboard.SetTextAsync(message.Text); }
		catch (Exception) { return; }
		// The check icon shows for CopiedMark, then reverts to the copy icon.
		icon.Kind = IconKind.Check;
		DispatcherTimer.RunOnce(() => icon.Kind = IconKind.Copy, CopiedMark);
	}
}
