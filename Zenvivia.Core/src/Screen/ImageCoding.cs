/*
 * Fits a captured image into the snapshot's size budget by scaling it and JPEG-encoding it. Encode
 * computes a starting size from the window's longest edge. It then tries three JPEG qualities at
 * each size, shrinking the size by a quarter between rounds until the bytes fit. Scaling goes
 * through ImageCanvas, which resamples the image and composites it onto an opaque white
 * background, so the JPEG never needs an alpha channel.
 */
namespace Zenvivia.Core.Screen;

/// <summary>The pure scaling and JPEG encoding behind a snapshot's image.</summary>
internal static class ImageCoding
{
    /// <summary>
    /// The scale is capped at 1, so small windows are never enlarged, and the edge is at least 1,
    /// which avoids dividing by zero. For example, a 2000 by 1000 window with maxEdge 1000 gets
    /// scale 0.5 and size 1000 by 500.
    /// </summary>
    public static (ScreenSize Size, double Scale) TargetSize(ScreenSize windowSize, int maxEdge)
    {
        var edge = Math.Max(Math.Max(windowSize.Width, windowSize.Height), 1);
        var scale = Math.Min(1, maxEdge / edge);
        return (Sized(windowSize, scale), scale);
    }

    /// <summary>
    /// Each side is at least one pixel, even when the scale rounds a thin window down to zero.
    /// </summary>
    private static ScreenSize Sized(ScreenSize windowSize, double scale) => new(
        Math.Max(1, ScreenMath.Rounded(windowSize.Width * scale)),
        Math.Max(1, ScreenMath.Rounded(windowSize.Height * scale)));

    /// <summary>
    /// Returns null for a non-positive size; otherwise stretches the whole image over a white
    /// canvas of exactly that size.
    /// </summary>
    public static ScreenImage? Scaled(ScreenImage image, ScreenSize size)
    {
        var width = (int)size.Width;
        var height = (int)size.Height;
        if (width <= 0 || height <= 0) {
            return null;
        }
        var canvas = new ImageCanvas(width, height, 255, 255, 255);
        canvas.Draw(image, 0, 0, width, height);
        return canvas.ToImage();
    }

    public static byte[] Jpeg(ScreenImage image, double quality) => JpegEncoder.Encode(image, quality);

    /// <summary>Scale and compress within the snapshot's size budget; null when even the smallest capture cannot fit.</summary>
    public static (SnapshotImage Image, double Scale)? Encode(
        ScreenImage image, ScreenSize windowSize, ScreenLimits limits)
    {
        var (size, scale) = TargetSize(windowSize, limits.ImageEdge);
        // At most 8 sizes times 3 qualities, so 24 encodings. The first result within ImageBytes
        // wins, and it is returned with the scale of that size. The result is null when Scaled
        // fails or every attempt is too large.
        for (var attempt = 0; attempt < 8; attempt++) {
            if (Scaled(image, size) is not { } scaled) {
                return null;
            }
            foreach (var quality in new double[] { 0.7, 0.5, 0.35 }) {
                var encoded = Jpeg(scaled, quality);
                if (encoded.Length <= limits.ImageBytes) {
                    return (new SnapshotImage(encoded, "image/jpeg", size), scale);
                }
            }
            // Starting from 0.5, the scale goes 0.375, then 0.28125, and so on. The size is
            // recomputed from the window, not from the previous size, so rounding does not
            // compound.
            scale *= 0.75;
            size = Sized(windowSize, scale);
        }
        return null;
    }
}

/// <summary>A blue-green-red-alpha pixel canvas on an opaque background that images are composited onto.</summary>
/// <remarks><para>Fully transparent source pixels leave the background's colour in place.</para></remarks>
internal sealed class ImageCanvas(int width, int height, byte red, byte green, byte blue)
{
    /// <summary>
    /// Pixels are stored row-major as four bytes each, in blue, green, red, alpha order. Every byte
    /// starts fully opaque, and Draw only ever writes colour channels, so alpha stays 255.
    /// </summary>
    private readonly byte[] pixels = CreatePixels(width, height, red, green, blue);
    public int Width { get; } = width;
    public int Height { get; } = height;

    private static byte[] CreatePixels(int width, int height, byte red, byte green, byte blue)
    {
        // The long multiplication keeps the byte count from overflowing int before the array is
        // allocated.
        var pixels = new byte[(long)width * height * 4];
        for (var i = 0; i < pixels.Length; i += 4) {
            pixels[i] = blue;
            pixels[i + 1] = green;
            pixels[i + 2] = red;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    public void Draw(ScreenImage image, int left, int top, int width, int height)
    {
        if (width <= 0 || height <= 0) {
            return;
        }
        // Resampling is skipped when the target size already matches the image, and the source
        // pixels are read directly.
        var source = width == image.Width && height == image.Height ? null : Resample(image, width, height);
        ReadOnlySpan<byte> pixels = source ?? (ReadOnlySpan<byte>)image.Pixels;
        // Starting at the negated offset and stopping at the canvas edge clips any part of the
        // image that falls outside the canvas.
        for (var y = Math.Max(0, -top); y < height && top + y < this.Height; y++) {
            for (var x = Math.Max(0, -left); x < width && left + x < this.Width; x++) {
                var sourceIndex = (y * width + x) * 4;
                var targetIndex = ((top + y) * this.Width + left + x) * 4;
                var alpha = pixels[sourceIndex + 3];
                if (alpha == 255) {
                    pixels.Slice(sourceIndex, 3).CopyTo(this.pixels.AsSpan(targetIndex, 3));
                } else if (alpha != 0) {
                    for (var channel = 0; channel < 3; channel++) {
                        // Rounded blend of source over canvas. For example, source 200 at alpha
                        // 128 over white 255 gives (25600 + 32385 + 127) / 255 = 227.
                        this.pixels[targetIndex + channel] = (byte)(
                            (pixels[sourceIndex + channel] * alpha
                                + this.pixels[targetIndex + channel] * (255 - alpha) + 127) / 255);
                    }
                }
            }
        }
    }

    public ScreenImage ToImage() => new(Width, Height, pixels);

    /// <summary>Box resampling: every output pixel averages the source pixels its area covers.</summary>
    private static byte[] Resample(ScreenImage image, int width, int height)
    {
        // Separable two-pass resample. Rows are resampled into a float buffer first, then columns.
        // Colours are weighted by their alpha (premultiplied), so transparent pixels add no colour
        // to their neighbours.
        var horizontal = new float[width * image.Height * 4];
        var columns = Contributions(image.Width, width);
        ReadOnlySpan<byte> source = image.Pixels;
        for (var y = 0; y < image.Height; y++) {
            for (var x = 0; x < width; x++) {
                var (start, weights) = columns[x];
                float blue = 0, green = 0, red = 0, alpha = 0;
                for (var i = 0; i < weights.Length; i++) {
                    var index = (y * image.Width + start + i) * 4;
                    var weight = weights[i] * source[index + 3];
                    blue += source[index] * weight;
                    green += source[index + 1] * weight;
                    red += source[index + 2] * weight;
                    // The alpha sum is kept so that the second pass can divide the
                    // premultiplication back out.
                    alpha += weight;
                }
                var target = (y * width + x) * 4;
                horizontal[target] = blue;
                horizontal[target + 1] = green;
                horizontal[target + 2] = red;
                horizontal[target + 3] = alpha;
            }
        }
        var pixels = new byte[width * height * 4];
        var rows = Contributions(image.Height, height);
        for (var y = 0; y < height; y++) {
            var (start, weights) = rows[y];
            for (var x = 0; x < width; x++) {
                float blue = 0, green = 0, red = 0, alpha = 0;
                for (var i = 0; i < weights.Length; i++) {
                    var index = ((start + i) * width + x) * 4;
                    blue += horizontal[index] * weights[i];
                    green += horizontal[index + 1] * weights[i];
                    red += horizontal[index + 2] * weights[i];
                    alpha += horizontal[index + 3] * weights[i];
                }
                var target = (y * width + x) * 4;
                // Such pixels keep all four bytes zero, so Draw leaves the canvas colour under
                // them.
                if (alpha <= 0.5f) {
                    continue; // a fully transparent pixel stays fully transparent
                }
                pixels[target] = ToByte(blue / alpha);
                pixels[target + 1] = ToByte(green / alpha);
                pixels[target + 2] = ToByte(red / alpha);
                pixels[target + 3] = ToByte(alpha);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Rounds half up and clamps into the byte range.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp((int)(value + 0.5f), 0, 255);

    /// <summary>
    /// For each target index, gives the first source index and normalized weights over the
    /// consecutive source pixels it reads. For example, source 5 and target 2 (ratio 2.5) give (0,
    /// [0.4, 0.4, 0.2]) and (2, [0.2, 0.4, 0.4]).
    /// </summary>
    private static (int Start, float[] Weights)[] Contributions(int source, int target)
    {
        var result = new (int Start, float[] Weights)[target];
        var ratio = (double)source / target;
        for (var i = 0; i < target; i++) {
            if (ratio > 1) {
                // Shrinking: each output pixel covers a span of source pixels; area
                // averaging over the exact fractional span is the standard filter.
                var first = i * ratio;
                var last = Math.Min(source, (i + 1) * ratio);
                var start = Math.Min(source - 1, (int)first);
                var end = Math.Min(source - 1, (int)Math.Ceiling(last) - 1);
                var weights = new float[Math.Max(1, end - start + 1)];
                double sum = 0;
                for (var k = start; k <= end; k++) {
                    var overlap = Math.Max(0, Math.Min(last, k + 1) - Math.Max(first, k));
                    weights[k - start] = (float)overlap;
                    sum += overlap;
                }
                // This only happens when the span has no overlap at all; without it, the
                // normalization would divide by zero.
                if (sum <= 0) {
                    weights[0] = 1;                    // a degenerate span copies one pixel
                    sum = 1;
                }
                for (var k = 0; k < weights.Length; k++) {
                    weights[k] = (float)(weights[k] / sum);
                }
                result[i] = (start, weights);
            } else {
                // Magnifying: linear interpolation between the two nearest pixels.
                var position = (i + 0.5) * ratio - 0.5;
                var start = (int)Math.Floor(position);
                var fraction = (float)(position - start);
                if (start < 0) {
                    result[i] = (0, [1f]);
                } else if (start >= source - 1) {
                    result[i] = (source - 1, [1f]);
                } else {
                    result[i] = (start, [1 - fraction, fraction]);
                }
            }
        }
        return result;
    }
}
