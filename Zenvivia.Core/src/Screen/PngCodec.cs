namespace Zenvivia.Core.Screen;

using StbImageSharp;
using StbImageWriteSharp;

/// <summary>PNG files to and from <see cref="ScreenImage"/> pixels, through the stb image ports.</summary>
internal static class PngCodec
{
    public static byte[] Encode(ScreenImage image)
    {
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(Swapped(image.Pixels), image.Width, image.Height,
            StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    /// <summary>Null when the bytes are not an image.</summary>
    public static ScreenImage? Decode(ReadOnlySpan<byte> data)
    {
        try
        {
            var result = ImageResult.FromMemory(data.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            return new ScreenImage(result.Width, result.Height, Swapped(result.Data));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Blue-green-red-alpha to red-green-blue-alpha and back: the first and third byte trade places.</summary>
    internal static byte[] Swapped(byte[] pixels)
    {
        var result = (byte[])pixels.Clone();
        for (var i = 0; i + 3 < result.Length; i += 4) (result[i], result[i + 2]) = (result[i + 2], result[i]);
        return result;
    }
}
