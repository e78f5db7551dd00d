/*
 * Shows one piece of artwork as this decorator's single child, and rebuilds it whenever ModelId,
 * Sign or Tint changes. A recognised Sign wins and selects inline SVG markup; otherwise ModelIcons
 * maps ModelId to an icon, which is either an embedded bitmap (Runway) or SVG markup from
 * ModelIcons.Svg. For SVG, every "currentColor" is replaced by the tint's RGB hex, and the tint's
 * alpha becomes the child's Opacity. When nothing resolves, the child is cleared.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using System.IO;

namespace Zenvivia.UI.Design;

/// <summary>Vector model artwork plus the mask and price bolt signs, tinted with <see cref="Tint"/>.
/// Raster artwork is scaled Uniform.</summary>
public sealed class ArtworkIcon : Decorator
{
    public static readonly StyledProperty<string?> ModelIdProperty = AvaloniaProperty.Register<ArtworkIcon, string?>(nameof(ModelId));
    public static readonly StyledProperty<string?> SignProperty = AvaloniaProperty.Register<ArtworkIcon, string?>(nameof(Sign));
    public static readonly StyledProperty<IBrush?> TintProperty = AvaloniaProperty.Register<ArtworkIcon, IBrush?>(nameof(Tint));
    /// <summary>
    /// Base address handed to each Svg control it creates.
    /// </summary>
    private static readonly Uri BaseUri = new("avares://Zenvivia.UI/");

    static ArtworkIcon()
    {
        // Each change to any of the three properties triggers a full rebuild, so setting all three
        // in turn rebuilds three times.
        ModelIdProperty.Changed.AddClassHandler<ArtworkIcon>((icon, _) => icon.Rebuild());
        SignProperty.Changed.AddClassHandler<ArtworkIcon>((icon, _) => icon.Rebuild());
        TintProperty.Changed.AddClassHandler<ArtworkIcon>((icon, _) => icon.Rebuild());
    }
    public string? ModelId { get => GetValue(ModelIdProperty); set => SetValue(ModelIdProperty, value); }
    public string? Sign { get => GetValue(SignProperty); set => SetValue(SignProperty, value); }
    public IBrush? Tint { get => GetValue(TintProperty); set => SetValue(TintProperty, value); }

    /// <summary>
    /// Always replaces Child outright; nothing from a previous build is reused or cached.
    /// </summary>
    private void Rebuild()
    {
        // Only the exact strings "mask" and "priceBolt" match; null or any other Sign falls
        // through to ModelId.
        var svg = Sign switch
        {
            "mask" => "<svg width=\"576\" height=\"512\" viewBox=\"0 0 576 512\" xmlns=\"http://www.w3.org/2000/svg\"><path fill=\"currentColor\" d=\"M288 64C64 64 0 160 0 272S80 448 176 448l8.4 0c24.2 0 46.4-13.7 57.2-35.4l23.2-46.3c4.4-8.8 13.3-14.3 23.2-14.3s18.8 5.5 23.2 14.3l23.2 46.3c10.8 21.7 33 35.4 57.2 35.4l8.4 0c96 0 176-64 176-176S512 64 288 64zM96 256a64 64 0 1 1 128 0 64 64 0 1 1 -128 0zm320-64a64 64 0 1 1 0 128 64 64 0 1 1 0-128z\"/></svg>",
            "priceBolt" => "<svg preserveAspectRatio=\"none\" overflow=\"visible\" style=\"display: block;\" width=\"8.20838\" height=\"12.0204\" viewBox=\"0 0 8.20838 12.0204\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><g id=\"Group\"><path id=\"Vector\" d=\"M6.73952 0.925057L4.86452 4.31256C4.67702 4.65631 4.83958 5.08128 5.20833 5.20628L7.78333 6.08128C8.20833 6.22503 8.34583 6.75628 8.05208 7.08753L3.77702 11.9C3.54577 12.1625 3.12083 11.9625 3.16458 11.6188L3.63958 8.31253C3.68333 8.01878 3.50827 7.73753 3.23327 7.63753L0.414539 6.63128C0.0582894 6.50628 -0.104204 6.09378 0.0707955 5.75628L2.83328 0.343807C2.93952 0.137557 3.15202 5.66105e-05 3.38952 5.66105e-05H6.20202C6.67077 -0.00619339 6.97077 0.506307 6.73952 0.925057Z\" fill=\"currentColor\"/></g></svg>",
            _ => null
        };
        // ModelIcons is consulted only when no sign matched, so a Sign hides ModelId entirely.
        var icon = svg is not null ? null : ModelIcons.For(ModelId);
        if (svg is null && icon is null) { Child = null; return; }
        // When a sign matched, icon is null here, and null never equals Runway.
        if (icon == ModelIcon.Runway)
        {
            // The embedded image is decoded again on every rebuild, and the stream is disposed
            // when the method returns.
            using var s = new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAFUAAABUCAYAAADzqXv/AAAACXBIWXMAAAsTAAALEwEAmpwYAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAWBSURBVHgB7Z3tedpIEMeHPPf96MBcBXEHcBXEVwFcBbgDlArsVACuIE4FkArsVIBSgZ0KJjPWKijKzr5IWmkF+3+eFSCNpN0fq31jd5iApxBxTi8LCtcqzOC8lKvwTOFA4etkMnkFD01cjAjklF7WFFZwfhBdtKOQEdzvLsZWqASUYWYUppC0Awe4IlSCOaOXLRSPetJJOYUbAvtNMtBCVUAPFK4gSdKKwD7oDvwB1RMoF+C5emVxEXENfjpAXPJJw4LAfjVaMFAKOZr1QmFD4Vq4xpTCksIe3RRdWa04uKSBWVzZLvaMdpjOEBg82r+kDCKWgmtKw952sqQjhffQUHTuHZq/rKhbFljk3CdDGpbSSbkBaOsKC4tcLimDyIVFsSaBPepOWBoS3FkLgK71WbhH9LmVpTLfi5CGed047yMHqW9bitQaRiCUn7h91WguGB0hgJwiFbEMGeOltHkHco/pAGH0CU7t2qp827eDSA2u7DSHGPZbEWCCeg/hIvUI+kiNpQd3EPa/ZQyGqqsgXk192w70LOwfRW4lSWz+4Q1D1SVESnRXyoX9oxgJowyXC4f+5s07GEbSoO+Yhhdzzb63+A8FVdKYoE6lfbFBHZN0UHPeJKgNhPXe00k5bxLUZpJaKW8VfILaTCthf86bBNVT6tHX5dS8bNsnqP56EPYfyjcJqod4MAjk3+6y8k2C6igFNBMO76pzAf6CJKsI6B293BpMsuqHBNUggvkBiqFK0+jZx/qMldigzgwN617uD6ff/W/A3m1+JKBZfWdsUFcgtwFjEzef/tcdSBVVM3GzaiFNsUxQ/cQQbwnmyjRnNVVUbmKA/PPSJ5cJwAmqLIbHAyT8e9qDz2zq2KByAr5AO/H0pFsP+xxOAPn99/K977T0UrFBfaaE7KClqFnGMDKDCdfc3GR6bQrOpLOsqAjURzBD5dy8CQGUdba1vwPYFeXoLQTQWTephgJ79u3UIcBeROO/b7AX06PqE+xFdVP7Antxff8+wF7kgEposBc7ShUS7EUP/YUCe/HjqSHApkFq6B5sgqrUJdgEtaKuwMYGdQYDqxOwQywUMyyIY2UQgdC8lhaNYCOEOn6wkUIdE9hMd1KsUMcE9o8V1DFDHQvYI1aX1mP8UMcCdl01HAPUmMBKjiCeqkZjgRoFWDQ7gvi1NH1M2gwNVs0VkJbt/8ubGKH+B+ZV3IODBXmFSuERCeN7/KcqfMaIiwIsavy6juXBmKC+1Oy2GClYuvejLkJ8LLbHP69+oPKLp39nBvvNgGDFeVhRQ2U5jBoNCVYrCepQzgy0zl4jBatbBlTkXmOBG0h0/bVQRq4t520wkjIW9W3VQ3lQqmWDuTNCuQJaOJy7QbPuILCw8Lap031pIHmMDOYmDmU3eE7FDrYZQO4m/jvhvjelwVwwCNKsQtlZo9f9hgKLhRNFSdPSqFenhijn0iV4Cs1+WYOARTmXPrpGzu4e2C9CGzn9ze6D9g5CZ2At8V/UjU1Z+ojhndK2Sjj20PNCiydk6aS7EGCxKF6CXLt2ny2a1fiLQ7kJWOpKOpETn9sihh4AsKgEbdf0LksN97OVsUfP+PMTvLdc8952kfcoV1pVcdt2qeynlfOvKHxQiXO5zj10LLS3ClhbFPwKYJG5FmgfJWO5dZLQHWxb7SCQ0A1sKXbevVeB37um/Yg+xRa6/YlCG3WeQzVpmAdMwxGb1ANYgN1it+Jc0JtDb3QrE311wLYVKxblyx7byfvfLLoUFrV321zLafBZne0UMf7WuQJ68ojIXiVoqKHEevy36F9fsH3mkwanf07TRRCKaY/8Q9cUTuOvPJ7IY6I5FMvMg6xSbiMFh10j8eDHDH7328fx/QGntf/c9fROx08/01xYcj/QEQAAAABJRU5ErkJggg=="));
            // Raster artwork ignores Tint completely.
            Child = new Image { Source = new Bitmap(s), Stretch = Stretch.Uniform };
            return;
        }
        // icon cannot be null here, because the return above covers the case where both svg and
        // icon are null.
        svg ??= ModelIcons.Svg(icon!.Value);
        if (svg is null) { Child = null; return; }
        // Gradient or other non-solid brushes, and a null Tint, fall back to gray.
        var color = Tint is ISolidColorBrush solid ? solid.Color : Colors.Gray;
        // Only RGB goes into the markup; for example, ARGB (128, 255, 0, 0) gives "#FF0000".
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        // Alpha is applied through Opacity instead, so 128 / 255 gives about 0.502.
        Child = new Avalonia.Svg.Skia.Svg(BaseUri) { Source = svg.Replace("currentColor", hex), Stretch = Stretch.Uniform, Opacity = color.A / 255d };
    }
}
