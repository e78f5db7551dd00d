using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zenvivia.UI.Design;

/// <summary>
/// The app's theme on top of Fluent: the <c>Nk.*</c> brushes from <see cref="Palette"/> for Light,
/// Dark and <see cref="ZenviviaThemes.Glass"/>, the fonts and the shared style classes.
/// </summary>
public partial class Theme : Styles
{
    public Theme()
    {
        AvaloniaXamlLoader.Load(this);
        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark, ZenviviaThemes.Glass })
            Resources.ThemeDictionaries[variant] = Variant(variant);
    }

    private static ResourceDictionary Variant(ThemeVariant variant)
    {
        var dictionary = new ResourceDictionary();
        foreach (var token in Palette.Tokens)
            dictionary["Nk." + token.Key] = new SolidColorBrush(Palette.Color(token.Key, variant));
        dictionary["Nk.Elevation.Raised"] = BoxShadows.Parse(Palette.IsDark(variant)
            ? "0 6 20 0 #66000000"
            : "0 6 20 0 #1F000000");
        return dictionary;
    }
}
