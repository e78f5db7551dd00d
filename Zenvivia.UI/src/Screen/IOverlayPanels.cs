using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>Окна слоя управления: рамка вокруг окна, подпись и вспышка трассы указателя.</summary>
public interface IOverlayPanels
{
	/// <summary>Размер подписи, как она себя отмеряла.</summary>
	ScreenSize LabelSize { get; }

	/// <summary>Окна слоя, сквозь которые щелчок проходит к окну под ними.</summary>
	IReadOnlyList<uint> PassthroughWindowIds { get; }

	/// <summary>Показывает рамку (если она есть) и подпись.</summary>
	void Show(ScreenRect? frame, ScreenRect label);

	void Hide();

	void ShowTrail(TrailPlacement placement);
}
