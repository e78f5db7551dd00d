namespace Zenvivia.Core.Screen.Windows;
using System.Runtime.InteropServices;

/// <summary>
/// Windows has the asking of a window built in, which is how the thumbnails on the taskbar
/// are produced. The image is taken from the program itself rather than from the
/// pixels the window happened to be showing, so a window that is covered or off to one side
/// still comes back whole.
///
/// The transparent border a window is given with a drop shadow is part of what is drawn,
/// so it is cut away: a picture taken for the shape of a window is one that begins at the
/// window's bounds rather than at its shadow's edge.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsCapture : IWindowCaptureSystem
{
    // A plain copy of the screen that also takes in layered windows.
    private const uint ScreenCopyWithLayers = 0x40CC0020;

    /// <summary>
    /// Captures run one at a time.
    /// </summary>
    private readonly Lock gate = new();

    public Task<ScreenImage?> CaptureAsync(uint windowId, int maxPixelEdge, CancellationToken cancellation = default) =>
        Task.Run<ScreenImage?>(() =>
        {
            using var hold = gate.EnterScope();
            return Capture(NativeMethods.WindowHandle(windowId), maxPixelEdge);
        }, cancellation);

    private static ScreenImage Capture(nint window, int maxPixelEdge)
    {
        // Minimized windows are reported as gone, not drawn, since they have nothing on screen to
        // take.
        if (!NativeMethods.IsWindow(window) || NativeMethods.IsIconic(window)) throw SystemFailure.Gone();
        var frame = WindowsWindows.FrameOf(window);
        if (!NativeMethods.GetWindowRect(window, out var bounds) || frame.Width < 1 || frame.Height < 1) throw SystemFailure.Gone();

        var image = Draw(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, (target, width, height) =>
            NativeMethods.PrintWindow(window, target, NativeMethods.PwRenderFullContent), blankFails: true);

        // A program that does not answer, or draws nothing for the asking, is still on the
        // screen, and the screen has it, so the picture is taken from there instead.
        var whole = image is null ? FromScreen(frame, maxPixelEdge) : Crop(image,
            (int)frame.MinX - bounds.Left, (int)frame.MinY - bounds.Top,
            (int)frame.Width, (int)frame.Height);

        var longest = Math.Max(whole.Width, whole.Height);
        if (longest <= maxPixelEdge) return whole;
        // Only shrinks, never enlarges. 3000×1500 with a limit of 1000 gives ratio 1/3 and
        // 1000×500. Each side stays at least 1 pixel.
        var ratio = (double)maxPixelEdge / longest;
        return ImageCoding.Scaled(whole, new ScreenSize(
            Math.Max(1, Math.Round(whole.Width * ratio)),
            Math.Max(1, Math.Round(whole.Height * ratio)))) ?? throw SystemFailure.Failed("снимок не получился");
    }

    /// <summary>
    /// The window as it appears on the screen, cut out of the monitor it is on. A window is
    /// usually smaller than its monitor, so fitting the whole monitor would show the part of the
    /// desktop that happened to be behind the window and set the window into it, smaller.
    /// </summary>
    private static ScreenImage FromScreen(ScreenRect frame, int maxPixelEdge)
    {
        var monitors = WindowsWindows.Monitors().Select(monitor => monitor.Area).ToList();
        // The plan's limit is never below the window's own longest side, so any shrinking is left
        // to the one step in Capture.
        var display = CapturePlan.Display(frame, monitors) is { } found
            && CapturePlan.Make(frame, monitors[found], 1, Math.Max(maxPixelEdge, (int)Math.Max(frame.Width, frame.Height))) is { } plan
                ? (display: found, plan)
                : throw SystemFailure.Failed("окно не видно на экране");
        var origin = monitors[display.display];

        // The screen DC is released in finally even when the copy or compose throws.
        var screen = NativeMethods.GetDC(0);
        if (screen == 0) throw SystemFailure.Failed("система не дала снять экран");
        try
        {
            var image = Draw((int)display.plan.SourceRect.Width, (int)display.plan.SourceRect.Height, (target, width, height) =>
                NativeMethods.BitBlt(target, 0, 0, width, height,
                    screen, (int)(origin.MinX + display.plan.SourceRect.MinX), (int)(origin.MinY + display.plan.SourceRect.MinY),
                    ScreenCopyWithLayers));
            return display.plan.Compose(image ?? throw SystemFailure.Failed("система не дала снять экран"));
        }
        finally { NativeMethods.ReleaseDC(0, screen); }
    }

    /// <summary>
    /// Draws a picture on a surface the program owns and reads it back. Knowing what should
    /// be drawn is not enough to know that anything was drawn: a program that has nothing in
    /// it, or a screen that is off, gives a black rectangle of the right size.
    /// </summary>
    private static ScreenImage? Draw(int width, int height, Func<nint, int, int, bool> paint, bool blankFails = false)
    {
        // Capped at 64 million pixels, 256 MB at four bytes each, which also keeps the byte count
        // inside an int.
        if (width < 1 || height < 1 || (long)width * height > 64_000_000) return null;
        var screen = NativeMethods.CreateCompatibleDC(0);
        if (screen == 0) return null;
        nint bitmap = 0, previous = 0;
        try
        {
            // Negative height makes rows run top to bottom, which is how the rest of the
            // program counts them.
            var information = new NativeMethods.BitmapInfoHeader
            {
                Size = Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
            };
            bitmap = NativeMethods.CreateDIBSection(screen, ref information, 0, out var pixels, 0, 0);
            if (bitmap == 0 || pixels == 0) return null;
            previous = NativeMethods.SelectObject(screen, bitmap);
            // A paint that reports failure gives null, which lets the caller fall back to the
            // screen.
            if (!paint(screen, width, height)) return null;

            var data = new byte[width * height * 4];
            Marshal.Copy(pixels, data, 0, data.Length);
            // Drawing leaves the fourth byte of every pixel at zero, which a picture reads as
            // fully transparent. A window has no part of it that is meant to show through, so
            // the whole of it is opaque. When blankFails is set, a surface with no colour anywhere
            // in it was not drawn, so it gives null as a failed paint does; the screen itself may
            // really show a black window, so its copy is kept.
            var drawn = false;
            for (var offset = 3; offset < data.Length; offset += 4)
            {
                drawn |= data[offset - 3] != 0 || data[offset - 2] != 0 || data[offset - 1] != 0;
                data[offset] = 255;
            }
            if (!drawn && blankFails) return null;
            return new ScreenImage(width, height, data);
        }
        finally
        {
            // The old bitmap is put back before the new one is deleted, since a bitmap still
            // selected into a DC cannot be deleted.
            if (previous != 0) NativeMethods.SelectObject(screen, previous);
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            NativeMethods.DeleteDC(screen);
        }
    }

    private static ScreenImage Crop(ScreenImage image, int left, int top, int width, int height)
    {
        // Clamped so any offset and size stay inside the image. Width 500 from left 480 on a
        // 600-wide image becomes 120, and the result is never empty.
        left = Math.Clamp(left, 0, image.Width - 1);
        top = Math.Clamp(top, 0, image.Height - 1);
        width = Math.Clamp(width, 1, image.Width - left);
        height = Math.Clamp(height, 1, image.Height - top);
        // A crop that covers everything returns the same image and copies nothing.
        if (left == 0 && top == 0 && width == image.Width && height == image.Height) return image;
        var data = new byte[width * height * 4];
        var source = image.Pixels.AsSpan();
        for (var row = 0; row < height; row++)
            source.Slice(((top + row) * image.Width + left) * 4, width * 4).CopyTo(data.AsSpan(row * width * 4));
        return new ScreenImage(width, height, data);
    }
}
