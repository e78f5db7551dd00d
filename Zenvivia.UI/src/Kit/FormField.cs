using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Zenvivia.UI.Kit;

/// <summary>A labelled input: the label above the content, a hint below it, or the error in its place.</summary>
public class FormField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> HintProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Hint));

    public static readonly StyledProperty<string?> ErrorProperty =
        AvaloniaProperty.Register<FormField, string?>(nameof(Error));

    public FormField()
    {
        Template = KitTemplate.Around<FormField>((field, presenter) =>
        {
            var label = new TextBlock { Classes = { "labelStrong" }, TextWrapping = TextWrapping.Wrap };
            label.Bind(TextBlock.TextProperty, field.GetObservable(LabelProperty));
            label.Bind(IsVisibleProperty, field.GetObservable(LabelProperty, text => !string.IsNullOrEmpty(text)));
            var hint = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
            hint.Bind(TextBlock.TextProperty, field.GetObservable(HintProperty));
            var error = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
            error[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Nk.DangerText");
            error.Bind(TextBlock.TextProperty, field.GetObservable(ErrorProperty));
            error.Bind(IsVisibleProperty, field.GetObservable(ErrorProperty, text => !string.IsNullOrEmpty(text)));
            void Show() => hint.IsVisible = string.IsNullOrEmpty(field.Error) && !string.IsNullOrEmpty(field.Hint);
            field.PropertyChanged += (_, change) =>
            {
                if (change.Property == HintProperty || change.Property == ErrorProperty)
                    Show();
            };
            Show();
            return new StackPanel { Spacing = 6, Children = { label, presenter, hint, error } };
        });
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Hint
    {
        get => GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public string? Error
    {
        get => GetValue(ErrorProperty);
        set => SetValue(ErrorProperty, value);
    }
}
