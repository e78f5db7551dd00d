namespace Zenvivia.Core.Screen;

using StbImageWriteSharp;

/// <summary>JPEG from <see cref="ScreenImage"/> pixels, through the stb image writer; quality runs 0…1.</summary>
internal static class JpegEncoder
{
    public static byte[] Encode(ScreenImage image, double quality)
    {
        using var stream = new MemoryStream();
        new ImageWriter().WriteJpg(PngCodec.Swapped(image.Pixels), image.Width, image.Height,
            ColorComponents.RedGreenBlueAlpha, stream, (int)Math.Clamp(Math.Round(quality * 100), 1, 100));
        return stream.ToArray();
    }
}
