/*
 * Draws a 7 by 7 ellipse whose fill follows a theme resource chosen by Tone. The constructor
 * paints once, and a class-wide change handler repaints after every Tone change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace Zenvivia.UI.Local;

/// <summary>
/// Точка состояния (design.md 5.17): круг 7dp, кисть
/// Success/Info/Warning/TextTertiary по состоянию. Не интерактивна.
/// </summary>
public sealed class StatusDot : Ellipse
{
    public static readonly StyledProperty<StatusTone> ToneProperty =
        AvaloniaProperty.Register<StatusDot, StatusTone>(
            nameof(Tone), StatusTone.Online);

    /// <summary>
    /// Holds the current fill binding so Paint can dispose it before binding the next resource,
    /// otherwise the old subscription would keep writing Fill.
    /// </summary>
    private IDisposable? fill;

    static StatusDot()
    {
        ToneProperty.Changed.AddClassHandler<StatusDot>(
            (dot, _) => dot.Paint());
    }

    public StatusDot()
    {
        Width = 7;
        Height = 7;
        Paint();
    }

    public StatusTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    private void Paint()
    {
        fill?.Dispose();
        // Any tone other than the three named ones falls back to Nk.TextTertiary.
        var key = Tone switch
        {
            StatusTone.Online => "Nk.Success",
            StatusTone.Busy => "Nk.Info",
            StatusTone.Attention => "Nk.Warning",
            _ => "Nk.TextTertiary",
        };
        fill = Bind(FillProperty, this.GetResourceObservable(key));
    }
}
