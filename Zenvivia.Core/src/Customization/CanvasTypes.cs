namespace Zenvivia.Core.Customization;

/// <summary>Размер или смещение на холсте, px.</summary>
public readonly record struct CanvasSize(double Width, double Height)
{
    /// <summary>
    /// Same as default, with zero width and height.
    /// </summary>
    public static CanvasSize Zero => default;
}

/// <summary>Точка холста, px.</summary>
public readonly record struct CanvasPoint(double X, double Y)
{
    /// <summary>
    /// Same as default, the canvas origin.
    /// </summary>
    public static CanvasPoint Zero => default;
}
