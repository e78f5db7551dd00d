/*
 * Shows one generated image or video from a conversation in three stages: waiting while it
 * generates, downloading the ready file, and rendering a placeholder, result or failure panel.
 * Sync reacts to Item changes and attachment, and starts FollowAsync polling for a generating part
 * that has a refresh source. Show then either loads the ready content through Load and LoadAsync,
 * or drops held bytes through Forget, and Render sets panel visibility from Current and phase. Two
 * cancellation sources, following and loading, stop superseded async work. Open, save and copy
 * pass the downloaded bytes to an inherited MediaActions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Chat;

/// <summary>A generated image or a video prepared for the transcript.</summary>
public partial class MediaCard : UserControl
{
	/// <summary>The largest side an image is shown at.</summary>
	public const double Side = 320;

	/// <summary>The widest a failure description may grow.</summary>
	public const double FailureWidth = 440;

	/// <summary>The most times the card asks the server about one generation.</summary>
	public const int PollLimit = 90;

	public static readonly StyledProperty<MediaItem?> ItemProperty =
		AvaloniaProperty.Register<MediaCard, MediaItem?>(nameof(Item));

	/// <summary>
	/// Inherits down the visual tree, so a value set on an ancestor reaches every card below it;
	/// the Actions property falls back to MediaActions.Platform when nothing is set.
	/// </summary>
	public static readonly AttachedProperty<MediaActions?> ActionsProperty =
		AvaloniaProperty.RegisterAttached<MediaCard, Visual, MediaActions?>(nameof(Actions), inherits: true);

	/// <summary>
	/// Used by Render instead of the Side square when the item carries a file name.
	/// </summary>
	public static readonly Size FileImageSize = new(640, 420);

	/// <summary>
	/// With PollLimit 90, waiting gives up after at least 90 × 10 s, about fifteen minutes, plus
	/// the time the polls take.
	/// </summary>
	public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

	private static readonly TimeSpan CopiedMark = TimeSpan.FromSeconds(1.4);

	/// <summary>
	/// Polled result that overrides Item in Current; cleared whenever following restarts or Item
	/// becomes null.
	/// </summary>
	private MediaItem? refreshed;

	/// <summary>The part being polled and the progress it was last seen at.</summary>
	private PollKey? followed;
	private CancellationTokenSource? following;

	private enum Phase { Loading, Loaded, Failed }

	/// <summary>The part being loaded and how many times it has been tried.</summary>
	private LoadKey? loadKey;
	private CancellationTokenSource? loading;
	private Phase phase;
	/// <summary>
	/// Load attempt for the current content id; raised by reload and part of LoadKey, so the same
	/// content can be fetched again.
	/// </summary>
	private int attempt;
	/// <summary>
	/// Downloaded bytes used by open, save and copy; picture is its decoded image, disposed in
	/// Forget.
	/// </summary>
	private byte[]? data;
	private Bitmap? picture;
	private bool isAttached;

	/// <summary>
	/// Waits between updates; replaceable in tests.
	/// </summary>
	internal Func<TimeSpan, CancellationToken, Task> Sleep { get; set; } =
		static (span, token) => Task.Delay(span, token);

	public MediaCard()
	{
		InitializeComponent();
		Render();
	}

	/// <summary>The generated part from the conversation.</summary>
	public MediaItem? Item
	{
		get => GetValue(ItemProperty);
		set => SetValue(ItemProperty, value);
	}

	public static MediaActions? GetActions(Visual element) => element.GetValue(ActionsProperty);
	public static void SetActions(Visual element, MediaActions? value) => element.SetValue(ActionsProperty, value);

	/// <summary>The latest information about the part.</summary>
	private MediaItem? Current => refreshed ?? Item;

	private MediaActions Actions => GetValue(ActionsProperty) ?? MediaActions.Platform;

	private string FileName(MediaItem item) =>
		item.FileName ?? MediaFile.Name(data, item.Content?.ContentType, item.Kind);

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == ItemProperty)
			Sync();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		isAttached = true;
		Sync();
	}

	/// <summary>
	/// Both jobs are cancelled, but loadKey is cleared only when a load was actually running, so
	/// finished content is not fetched again on reattach while an interrupted one restarts.
	/// </summary>
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		isAttached = false;
		Stop(ref following);
		followed = null;
		if (Stop(ref loading))
			loadKey = null;
	}

	/// <summary>
	/// While the failure panel shows, width grows to the smaller of the available width and
	/// FailureWidth so the hint wraps readably: available 600 with content 200 gives 440, available
	/// 300 gives 300.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		var size = base.MeasureOverride(availableSize);
		if (!Failure.IsVisible || !double.IsFinite(availableSize.Width))
			return size;

		return size.WithWidth(Math.Max(size.Width, Math.Min(availableSize.Width, FailureWidth)));
	}

	/// <summary>
	/// Starts or stops the work the part asks for.
	/// </summary>
	private void Sync()
	{
		var item = Item;
		if (item is null)
		{
			Stop(ref following);
			followed = null;
			refreshed = null;
		}
		else if (isAttached && followed != new PollKey(item.Id, item.State, item.Refresh))
		{
			// Following restarts only when id, state or refresh source differ from the last
			// followed ones; detached cards skip this, and detaching clears followed so attaching
			// restarts it.
			followed = new(item.Id, item.State, item.Refresh);
			Stop(ref following);

			refreshed = null;
			if (item is { IsGenerating: true, Refresh: { } refreshable })
			{
				following = new CancellationTokenSource();
				// Not awaited; FollowAsync catches poll faults itself and handles cancellation by
				// returning.
				_ = FollowAsync(item, refreshable, following.Token);
			}
		}

		Show();
	}

	/// <summary>
	/// Asks <paramref name="refresh"/> for the result until it is known.
	/// </summary>
	private async Task FollowAsync(MediaItem item, MediaRefresh refresh, CancellationToken cancellation)
	{
		for (var attempt = 0; attempt < PollLimit; attempt++)
		{
			MediaItem? updated = null;
			try
			{
				updated = await refresh.Poll(cancellation);
			}
			catch (Exception)
			{
				// A failed lookup is not the end of the wait. The next one is retried on its spacing.
			}

			// Checked after each poll because a cancelled poll may still return or throw; this
			// keeps a superseded part from writing refreshed.
			if (cancellation.IsCancellationRequested) return;
			if (updated is not null)
			{
				// The first non-null answer ends polling and its state drives Show.
				refreshed = updated;
				Show();
				return;
			}

			try
			{
				await Sleep(PollInterval, cancellation);
			}
			catch (OperationCanceledException) { return; }
			if (cancellation.IsCancellationRequested) return;
		}

		// After PollLimit unanswered polls a failed state with the same id and kind is made up, so
		// Render shows the failure panel with this hint.
		refreshed = new MediaItem(item.Id, item.Kind,
			MediaState.Failed("Не удалось узнать результат генерации. Загляните в чат позже."));
		Show();
	}

	/// <summary>
	/// Brings the card in agreement with the latest state.
	/// </summary>
	private void Show()
	{
		// Only a Ready part with content loads; any other state cancels loading, resets the
		// attempt count and drops held bytes.
		if (Current is { State.Kind: MediaStateKind.Ready, Content: { } content } current)
			Load(current.Kind, content);
		else
		{
			Stop(ref loading);
			loadKey = null;
			attempt = 0;
			Forget();
		}

		Render();
	}

	/// <summary>
	/// Downloads the generated file and shows it.
	/// </summary>
	private void Load(MediaItemKind kind, MediaContent content)
	{
		// A new content id starts counting reloads from zero again.
		if (loadKey is { } previous && previous.Id != content.Id)
			attempt = 0;

		var key = new LoadKey(content.Id, attempt);
		// Same content and attempt already loaded or in flight, so repeated Show calls do nothing
		// here.
		if (loadKey == key)
			return;

		Stop(ref loading);

		// Preloaded bytes are used only on the first attempt; a reload always downloads. Videos
		// keep their bytes with no picture.
		if (attempt == 0 && content.Preloaded is { } image)
		{
			loadKey = key;
			Keep(image, kind == MediaItemKind.Image ? MediaPictures.Decode(image) : null);
			return;
		}

		Forget();
		phase = Phase.Loading;
		// A detached card stays Loading with loadKey unset, so attaching starts the download.
		if (!isAttached) return;

		loadKey = key;
		loading = new CancellationTokenSource();
		_ = LoadAsync(kind, content, loading);
	}

	private async Task LoadAsync(MediaItemKind kind, MediaContent content, CancellationTokenSource work)
	{
		var cancellation = work.Token;
		byte[]? bytes = null;
		Bitmap? decoded = null;

		try
		{
			bytes = await content.Load(cancellation);
			if (kind == MediaItemKind.Image)
			{
				decoded = await Task.Run(() => MediaPictures.Decode(bytes));
			}
		}
		catch (Exception)
		{
			// Any fault in download or decode, cancellation included, counts as a failed load.
			bytes = null;
		}

		// Stop or a newer Load has replaced this source, so the result is discarded and only its
		// bitmap disposed.
		if (loading != work)
		{
			decoded?.Dispose();
			return;
		}

		// Clears the finished source so later Load calls start fresh.
		Stop(ref loading);
		if (bytes is null)
			phase = Phase.Failed;
		else
			Keep(bytes, decoded);

		Render();
	}

	private void Keep(byte[] bytes, Bitmap? decoded)
	{
		// Disposes any earlier bitmap before the new one is kept.
		Forget();
		data = bytes;
		picture = decoded;
		phase = Phase.Loaded;
	}

	private void Forget()
	{
		PictureImage.Source = null;
		picture?.Dispose();
		picture = null;
		data = null;
		phase = Phase.Loading;
		// A save error belonged to the dropped bytes.
		SaveFailure.IsVisible = false;
	}

	/// <summary>
	/// Nulls the field before cancelling so LoadAsync sees loading != work; returns whether work
	/// was running.
	/// </summary>
	private static bool Stop(ref CancellationTokenSource? work)
	{
		var source = work;
		if (source is null) return false;

		work = null;
		source.Cancel();
		source.Dispose();
		return true;
	}

	private void Render()
	{
		var item = Current;
		var isImage = item?.Kind == MediaItemKind.Image;

		string? placeholder = null;
		string? failure = null;
		var shows = false;
		var stopped = false;

		// A null item or another state kind leaves every panel hidden.
		switch (item?.State.Kind)
		{
			case MediaStateKind.Generating:
				placeholder = isImage
					? "Создаём изображение…"
					: "Создаём видео. Обычно это занимает несколько минут.";
				break;

			case MediaStateKind.Ready:
				// Ready without content is shown as a generation failure.
				if (item.Content is null)
					failure = "Попробуйте ещё раз или измените описание.";
				else if (phase == Phase.Loading)
					placeholder = isImage ? "Загружаем изображение…" : "Загружаем видео…";
				else
				{
					shows = phase == Phase.Loaded;
					stopped = phase == Phase.Failed;
				}

				break;

			case MediaStateKind.Failed:
				failure = item.State.Hint ?? "Попробуйте ещё раз или измените описание.";
				break;
		}

		Placeholder.IsVisible = placeholder is not null;
		if (placeholder is not null)
		{
			Placeholder.Height = isImage ? Side : 180;
			PlaceholderCaption.Text = placeholder;
			AutomationProperties.SetName(Placeholder, placeholder);
		}

		Result.IsVisible = shows;
		if (shows && item is not null)
		{
			// A named file gets the larger FileImageSize cap; otherwise images fit a Side × Side
			// square.
			var view = item.FileName is null ? new Size(Side, Side) : FileImageSize;
			Picture.IsVisible = isImage && picture is not null;
			PictureImage.Source = picture;
			PictureImage.MaxWidth = view.Width;
			PictureImage.MaxHeight = view.Height;
			AutomationProperties.SetName(Picture, item.FileName is { } name ? $"Изображение {name}" : "Созданное изображение");

			// A picture nothing on this machine could render is still stored and can be opened.
			Unshown.IsVisible = isImage && picture is null;
			VideoChip.IsVisible = !isImage;

			Again.IsVisible = item.Retry is not null;
		}

		LoadFailure.IsVisible = stopped;
		if (stopped)
			LoadFailureText.Text = isImage ? "Не удалось загрузить изображение." : "Не удалось загрузить видео.";

		var before = Failure.IsVisible;
		Failure.IsVisible = failure is not null;
		if (failure is not null && item is not null)
		{
			FailureTitle.Text = isImage ? "Не удалось создать изображение" : "Не удалось создать видео";
			FailureHint.Text = failure;
			RetryButton.IsVisible = item.Retry is not null;
		}

		// MeasureOverride depends on Failure visibility, so a change must remeasure.
		if (before != Failure.IsVisible)
			InvalidateMeasure();
	}

	private async void OnOpenClick(object? sender, RoutedEventArgs e)
	{
		if (Current is { } item && data is { } bytes)
			await Actions.Open(this, bytes, FileName(item));
	}

	private async void OnSaveClick(object? sender, RoutedEventArgs e)
	{
		if (Current is not { } item || data is not { } bytes)
			return;

		SaveFailure.IsVisible = false;
		try
		{
			await Actions.Save(this, bytes, FileName(item));
		}
		catch (Exception fault) when (fault is System.IO.IOException or UnauthorizedAccessException)
		{
			// The error is shown only if the saved bytes are still the card's current data after
			// the await.
			if (data == bytes)
			{
				SaveFailure.IsVisible = true;
				ToolTip.SetTip(SaveFailure, fault.Message);
			}
		}
	}

	private async void OnCopyClick(object? sender, RoutedEventArgs e)
	{
		if (Current is not { } item || data is not { } bytes)
			return;

		try
		{
			await Actions.Copy(this, bytes, FileName(item), item.Kind);
		}
		catch (Exception)
		{
			return;
		}

		CopyIcon.Kind = IconKind.Check;
		// Shows a check mark for CopiedMark, 1.4 s, then restores the copy icon.
		DispatcherTimer.RunOnce(() => CopyIcon.Kind = IconKind.Copy, CopiedMark);
	}

	private void OnRetryClick(object? sender, RoutedEventArgs e) => Current?.Retry?.Run();

	private void OnReloadClick(object? sender, RoutedEventArgs e)
	{
		// A higher attempt makes a new LoadKey, so Load neither returns early nor reuses preloaded
		// bytes.
		attempt++;
		Show();
	}

	/// <summary>
	/// Compared by value in Sync to decide whether polling must restart.
	/// </summary>
	private readonly record struct PollKey(string Id, MediaState State, MediaRefresh? Refresh);

	private readonly record struct LoadKey(string Id, int Attempt);
}
