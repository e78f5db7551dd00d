using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>
/// The frame of a sheet: the title with an optional subtitle and close button, the content, and a
/// footer of buttons aligned right (with <see cref="FooterLeading"/> on the left).
/// </summary>
public class SheetScaffold : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SheetScaffold, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<SheetScaffold, string?>(nameof(Subtitle));

    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<SheetScaffold, ICommand?>(nameof(CloseCommand));

    public SheetScaffold()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        this[!BackgroundProperty] = new DynamicResourceExtension("Nk.Surface");
        this[!BorderBrushProperty] = new DynamicResourceExtension("Nk.Hairline");
        Template = KitTemplate.Around<SheetScaffold>((sheet, presenter) =>
        {
            var title = new TextBlock { Classes = { "heading" }, TextWrapping = TextWrapping.Wrap };
            title.Bind(TextBlock.TextProperty, sheet.GetObservable(TitleProperty));
            var subtitle = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
            subtitle.Bind(TextBlock.TextProperty, sheet.GetObservable(SubtitleProperty));
            subtitle.Bind(IsVisibleProperty, sheet.GetObservable(SubtitleProperty, text => !string.IsNullOrEmpty(text)));

            var close = new IconButton
            {
                Help = "Закрыть",
                Classes = { "ghost" },
                Content = new Icon { Kind = IconKind.Cross, Size = 14 },
                VerticalAlignment = VerticalAlignment.Top,
            };
            close.Bind(Button.CommandProperty, sheet.GetObservable(CloseCommandProperty));
            close.Bind(IsVisibleProperty, sheet.GetObservable(CloseCommandProperty, command => command is not null));

            var header = new DockPanel { Margin = new Thickness(20, 18, 14, 10) };
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(new StackPanel { Spacing = 4, Children = { title, subtitle } });

            var leading = KitTemplate.Mirror(sheet.FooterLeading, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });
            var trailing = KitTemplate.Mirror(sheet.Footer, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            DockPanel.SetDock(leading, Dock.Left);
            var footer = new DockPanel { Margin = new Thickness(20, 10, 20, 18), Children = { leading, trailing } };
            void ShowFooter() => footer.IsVisible = sheet.Footer.Count + sheet.FooterLeading.Count > 0;
            sheet.Footer.CollectionChanged += (_, _) => ShowFooter();
            sheet.FooterLeading.CollectionChanged += (_, _) => ShowFooter();
            ShowFooter();

            presenter.Margin = new Thickness(20, 4, 20, 8);
            // The body scrolls in a sheet too tall for its room, so the footer stays in reach.
            var body = new ScrollViewer { Content = presenter };
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            var frame = new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = new DockPanel { Children = { header, footer, body } },
            };
            frame[!Border.BoxShadowProperty] = new DynamicResourceExtension("Nk.Elevation.Raised");
            frame.Bind(Border.BackgroundProperty, sheet.GetObservable(BackgroundProperty));
            frame.Bind(Border.BorderBrushProperty, sheet.GetObservable(BorderBrushProperty));
            return frame;
        });
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    /// <summary>The footer's buttons, right-aligned in order.</summary>
    public Avalonia.Controls.Controls Footer { get; } = [];

    /// <summary>Footer controls on the left, such as a delete button or a status line.</summary>
    public Avalonia.Controls.Controls FooterLeading { get; } = [];
}
