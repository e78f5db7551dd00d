using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

public static partial class ControlOverlayLayout
{
	/// <summary>
	/// Область трассы указателя: точки пути с полями TrailPadding вокруг, сами точки — в координатах области.
	/// </summary>
	public static TrailPlacement Trail(PointerTrail trail)
	{
		var path = trail.Path;
		var left = path.Min(point => point.X) - TrailPadding;
		var top = path.Min(point => point.Y) - TrailPadding;
		var frame = new ScreenRect(left, top,
			path.Max(point => point.X) + TrailPadding - left,
			path.Max(point => point.Y) + TrailPadding - top);
		return new TrailPlacement(frame, [.. path.Select(point => new ScreenPoint(point.X - left, point.Y - top))],
			trail.Kind, trail.From is not null);
	}
}
