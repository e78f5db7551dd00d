/*
 * Colour tokens that pair a light and a dark value, each with its own alpha, plus a custom Glass
 * theme variant that inherits from Dark.
 */
using System;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zenvivia.UI.Design;

public readonly record struct Tone(uint Light, uint Dark, double LightAlpha = 1, double DarkAlpha = 1)
{
    public Color Resolve(bool dark) => FromHex(dark ? Dark : Light, dark ? DarkAlpha : LightAlpha);

    /// <summary>
    /// Takes 0xRRGGBB; each byte cast keeps the low 8 bits, so 0xFF3366 gives R=FF, G=33, B=66.
    /// Alpha is clamped to 0..1 and scaled, so 0.5 gives 128.
    /// </summary>
    public static Color FromHex(uint hex, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);
}

public sealed record PaletteToken(string Key, Tone Web, Tone? Glass = null);

public static class ZenviviaThemes
{
    public static ThemeVariant Glass { get; } = new("Glass", ThemeVariant.Dark);
}
