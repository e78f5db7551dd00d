using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Zenvivia.UI.Chat;

/// <summary>
/// The generated parts of one message, one <see cref="MediaCard"/> each. A card is kept for its
/// part's id across updates, so a running download or poll is not started over.
/// </summary>
public class MediaStack : StackPanel
{
	public static readonly StyledProperty<IReadOnlyList<MediaItem>?> ItemsProperty =
		AvaloniaProperty.Register<MediaStack, IReadOnlyList<MediaItem>?>(nameof(Items));

	public MediaStack()
	{
		Spacing = 8;
	}

	protected override Type StyleKeyOverride => typeof(StackPanel);

	public IReadOnlyList<MediaItem>? Items
	{
		get => GetValue(ItemsProperty);
		set => SetValue(ItemsProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != ItemsProperty)
			return;

		var known = Children.OfType<MediaCard>().Where(card => card.Item is not null).ToDictionary(card => card.Item!.Id);
		Children.Clear();
		foreach (var item in Items ?? [])
		{
			var card = known.Remove(item.Id, out var kept) ? kept : new MediaCard();
			card.Item = item;
			Children.Add(card);
		}
	}
}
