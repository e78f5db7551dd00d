using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Zenvivia.UI.Chat;

/// <summary>A small picture of a file a question offers, loaded when its content is set.</summary>
public class MediaThumbnail : Border
{
	public static readonly StyledProperty<MediaContent?> ContentProperty =
		AvaloniaProperty.Register<MediaThumbnail, MediaContent?>(nameof(Content));

	private readonly Image image = new() { Stretch = Stretch.UniformToFill };
	private CancellationTokenSource? loading;

	public MediaThumbnail()
	{
		CornerRadius = new CornerRadius(6);
		ClipToBounds = true;
		Child = image;
	}

	protected override Type StyleKeyOverride => typeof(Border);

	public MediaContent? Content
	{
		get => GetValue(ContentProperty);
		set => SetValue(ContentProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != ContentProperty)
			return;

		loading?.Cancel();
		(image.Source as IDisposable)?.Dispose();
		image.Source = null;
		if (Content is { } content)
		{
			loading = new CancellationTokenSource();
			_ = LoadAsync(content, loading.Token);
		}
	}

	private async Task LoadAsync(MediaContent content, CancellationToken cancellation)
	{
		Bitmap? picture;
		try
		{
			var bytes = content.Preloaded ?? await content.Load(cancellation);
			picture = await Task.Run(() => MediaPictures.Decode(bytes), cancellation);
		}
		catch (Exception)
		{
			return;
		}

		if (cancellation.IsCancellationRequested || Content != content)
		{
			picture?.Dispose();
			return;
		}
		image.Source = picture;
	}
}
