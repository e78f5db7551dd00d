namespace Zenvivia.UI.Screen;

/// <summary>Где стоит подпись управления относительно окна: над ним, под ним или внутри.</summary>
public enum OverlayLabelPosition { Above, Below, Inside }
