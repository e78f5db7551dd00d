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
/// A section's page: a header with an optional back button, the title, a subtitle and the page's
/// actions on the right, then the content.
/// </summary>
public class SectionPage : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SectionPage, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<SectionPage, string?>(nameof(Subtitle));

    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<SectionPage, ICommand?>(nameof(BackCommand));

    public SectionPage()
    {
        this[!BackgroundProperty] = new DynamicResourceExtension("Nk.Page");
        Template = KitTemplate.Around<SectionPage>((page, presenter) =>
        {
            var back = new IconButton
            {
                Help = "Назад",
                Classes = { "ghost" },
                Content = new Icon { Data = "M15 6l-6 6 6 6", Size = 16 },
                VerticalAlignment = VerticalAlignment.Center,
            };
            back.Bind(Button.CommandProperty, page.GetObservable(BackCommandProperty));
            back.Bind(IsVisibleProperty, page.GetObservable(BackCommandProperty, command => command is not null));

            var title = new TextBlock { Classes = { "heading" }, TextTrimming = TextTrimming.CharacterEllipsis };
            title.Bind(TextBlock.TextProperty, page.GetObservable(TitleProperty));
            var subtitle = new TextBlock { Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis };
            subtitle.Bind(TextBlock.TextProperty, page.GetObservable(SubtitleProperty));
            subtitle.Bind(IsVisibleProperty, page.GetObservable(SubtitleProperty, text => !string.IsNullOrEmpty(text)));

            var actions = KitTemplate.Mirror(page.Actions, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var header = new DockPanel { Margin = new Thickness(24, 18, 24, 12) };
            DockPanel.SetDock(back, Dock.Left);
            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(back);
            header.Children.Add(actions);
            header.Children.Add(new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { title, subtitle } });

            DockPanel.SetDock(header, Dock.Top);
            var root = new DockPanel { Children = { header, presenter } };
            var surface = new Border { Child = root };
            surface.Bind(Border.BackgroundProperty, page.GetObservable(BackgroundProperty));
            return surface;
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

    public ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    /// <summary>Buttons shown at the right of the header.</summary>
    public Avalonia.Controls.Controls Actions { get; } = [];
}
