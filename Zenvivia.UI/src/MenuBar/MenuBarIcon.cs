using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.MenuBar;

/// <summary>
/// Bitmap rendering of the Zenvivia tray icon.
/// The app icon artwork (<see cref="AppIconArtwork"/>) is drawn at the tray size. While busy, a
/// small dot in the dark palette's info colour, outlined in its backdrop colour, is placed in
/// the top-right corner.
/// </summary>
public static class MenuBarIcon
{
    public static Bitmap Render(int size, bool isBusy)
    {
        Panel canvas = new() { Width = size, Height = size };
        canvas.Children.Add(new AppIconArtwork { Size = size });

        if (isBusy)
        {
            // The badge is 30% of the icon, with a 4 px floor: 16 gives 4.8, 10 gives 4.
            double badge = Math.Max(4, size * 0.30);
            canvas.Children.Add(new Ellipse
            {
                Width = badge, Height = badge,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Fill = new SolidColorBrush(Palette.Color("Info", ThemeVariant.Dark)),
                Stroke = new SolidColorBrush(Palette.Color("Backdrop", ThemeVariant.Dark)),
                StrokeThickness = Math.Max(1, size / 32.0),
            });
        }

        // The panel is never attached to a window, so layout has to be run by hand here. Without
        // Measure and Arrange the children keep zero size and the bitmap comes out blank.
        canvas.Measure(new Size(size, size));
        canvas.Arrange(new Rect(0, 0, size, size));

        RenderTargetBitmap bitmap = new(new PixelSize(size, size));
        bitmap.Render(canvas);
        return bitmap;
    }
}
