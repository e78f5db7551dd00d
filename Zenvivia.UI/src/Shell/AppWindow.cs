/*
 * Hosts the app's content in a window whose client area extends under the titlebar. It passes the
 * width of the native caption buttons (Windows) or window buttons (macOS) to the hosted view so
 * that view can keep its own chrome clear of them. The theme also picks the backdrop, and
 * Show(AppModel) re-applies the theme whenever the model's Appearance changes.
 */
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Media;
using Avalonia.Styling;
using Zenvivia.UI.App;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Shell;

/// <summary>The app window with a custom-drawn titlebar.</summary>
public sealed class AppWindow : Window
{
    private const double WindowsCaptionButtons = 140;
    public const WindowDecorations CaptionButtonsOnly = WindowDecorations.Full;
    private const double MacWindowButtons = 68;

    public AppWindow()
    {
        Title = "Нейроключ";
        Width = 1_280;
        Height = 852;
        MinWidth = 880;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 52;
        // On macOS the default decorations are kept.
        if (!OperatingSystem.IsMacOS()) WindowDecorations = CaptionButtonsOnly;
        ApplyTheme(ZenviviaThemes.Glass);
    }

    /// <summary>
    /// Windows reserves 140 on the trailing side; every other platform reports 0 here.
    /// </summary>
    private static double CaptionButtons => OperatingSystem.IsWindows() ? WindowsCaptionButtons : 0;
    private static double LeadingButtons => OperatingSystem.IsMacOS() ? MacWindowButtons : 0;

    public void Show(Control screen)
    {
        if (screen is MainWindowView chat)
        {
            chat.CaptionButtonsWidth = CaptionButtons;
            chat.LeadingInset = LeadingButtons;
        }
        Content = screen;
    }

    public void Show(AppModel model)
    {
        ApplyTheme(AppearanceChoices.Theme(model.Appearance));
        model.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(AppModel.Appearance)) ApplyTheme(AppearanceChoices.Theme(model.Appearance));
        };
        Content = new RootView { DataContext = model, CaptionButtonsWidth = CaptionButtons, LeadingInset = LeadingButtons };
    }

    /// <summary>The window backdrop follows the resolved theme: the glass theme asks for a
    /// platform blur over a transparent background, every other theme paints the backdrop resource.</summary>
    public void ApplyTheme(ThemeVariant theme)
    {
        RequestedThemeVariant = theme;
        if (theme == ZenviviaThemes.Glass)
        {
            // Ordered by preference: the platform uses the first level it supports, and falls back
            // to plain blur where Mica is unavailable.
            TransparencyLevelHint = [WindowTransparencyLevel.Mica, WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur];
            Background = Brushes.Transparent;
        }
        else
        {
            TransparencyLevelHint = [WindowTransparencyLevel.None];
            // Bound as a dynamic resource so the brush follows later theme switches without
            // another lookup.
            this[!BackgroundProperty] = new DynamicResourceExtension("Nk.Backdrop");
        }
    }
}
