using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>Экран: его рамка и видимая область за вычетом панелей.</summary>
public sealed record ScreenArea(ScreenRect Frame, ScreenRect VisibleFrame);

/// <summary>
/// Размещение оверлея: обрамление окна с отступом и подпись с её положением.
/// </summary>
public sealed record OverlayPlacement(
	ScreenRect Frame, ScreenRect Label, OverlayLabelPosition LabelPosition);

/// <summary>
/// Размещение трассы указателя: рамка области и точки в её координатах —
/// перемещение (если было), действие, сдвиг (если был).
/// </summary>
public sealed record TrailPlacement(
	ScreenRect Frame, IReadOnlyList<ScreenPoint> Points, PointerKind Kind, bool HasTravel)
{
	/// <summary>
	/// Points start with the travel point when there is one, so the action point is at index 1
	/// then, and at 0 otherwise.
	/// </summary>
	public ScreenPoint ActionPoint => Points[HasTravel ? 1 : 0];

	/// <summary>Точка сдвига; null, если после действия точек нет.</summary>
	public ScreenPoint? DropPoint =>
		Points.Count > (HasTravel ? 2 : 1) ? Points[^1] : null;
}

/// <summary>Чистая геометрия слоя управления, без Avalonia.</summary>
public static partial class ControlOverlayLayout
{
	/// <summary>Толщина контура рамки.</summary>
	public const double LineWidth = 3;

	/// <summary>Отступ внутреннего края штриха от границы окна.</summary>
	public const double Gap = 2;

	/// <summary>Зазор между рамкой и подписью.</summary>
	public const double LabelSpacing = 8;

	/// <summary>Вынос рамки наружу от границы окна.</summary>
	public const double Outset = 5;

	/// <summary>Поля области трассы вокруг точек.</summary>
	public const double TrailPadding = 40;

	/// <summary>
	/// Размещение слоя вокруг рамки окна: обрамление с отступом, подпись — над
	/// ним, под ним или в верхнем левом углу окна, на экране с наибольшей долей
	/// окна и в пределах его видимой области.
	/// </summary>
	public static OverlayPlacement Placement(
		ScreenRect windowFrame, ScreenSize labelSize, IReadOnlyList<ScreenArea> screens)
	{
		var outline = windowFrame.InsetBy(-Outset, -Outset);

		ScreenArea? best = null;
		// Starting below zero lets a screen with no overlap still be chosen. On equal overlap the
		// earlier screen wins.
		var bestArea = -1.0;
		foreach (var screen in screens)
		{
			var area = screen.Frame.Intersection(windowFrame) is { } overlap
				? overlap.Width * overlap.Height
				: 0;
			if (area <= bestArea) continue;

			bestArea = area;
			best = screen;
		}

		// With no screens, the label is kept within the outline itself.
		var visible = best?.VisibleFrame ?? outline;
		var x = outline.MinX;
		// The label tries above, then below, then inside. With outline top 115 and label height
		// 24, it goes above at y 83 if the visible top is at most 83. This must match the
		// condition below.
		var y = outline.MinY - LabelSpacing - labelSize.Height >= visible.MinY
			? outline.MinY - LabelSpacing - labelSize.Height
			: outline.MaxY + LabelSpacing + labelSize.Height <= visible.MaxY
				? outline.MaxY + LabelSpacing
				: windowFrame.MinY + LabelSpacing;
		var position = outline.MinY - LabelSpacing - labelSize.Height >= visible.MinY
			? OverlayLabelPosition.Above
			: outline.MaxY + LabelSpacing + labelSize.Height <= visible.MaxY
				? OverlayLabelPosition.Below
				: OverlayLabelPosition.Inside;

		if (OverlayLabelPosition.Inside == position)
		{
			x = windowFrame.MinX + LabelSpacing;
			// If the window's top is off screen, the label stays inside the visible area.
			y = Math.Max(windowFrame.MinY, visible.MinY) + LabelSpacing;
		}

		var maxX = visible.MaxX - LabelSpacing - labelSize.Width;
		// Clamps right first and then left, so a label wider than the visible area aligns to the
		// left margin.
		x = Math.Max(visible.MinX + LabelSpacing, Math.Min(x, maxX));

		return new OverlayPlacement(
			outline,
			new ScreenRect(x, y, labelSize.Width, labelSize.Height),
			position);
	}

	/// <summary>
	/// Плашка без окна: у верхнего края видимой области первого экрана, по центру,
	/// но не левее отступа.
	/// </summary>
	public static ScreenRect DetachedLabel(ScreenSize labelSize, IReadOnlyList<ScreenArea> screens)
	{
		// With no screens, the fallback rect sits at the origin with the label's size, which puts
		// the label at (8, 8).
		var visible = screens.Count > 0 ? screens[0].VisibleFrame : new ScreenRect(ScreenPoint.Zero, labelSize);

		var x = Math.Max(visible.MinX + LabelSpacing, visible.MidX - labelSize.Width / 2);
		var y = visible.MinY + LabelSpacing;

		return new ScreenRect(x, y, labelSize.Width, labelSize.Height);
	}

	/// <summary>Сколько держится вспышка трассы указателя.</summary>
	public static readonly TimeSpan TrailLifetime = TimeSpan.FromSeconds(1.6);
}
