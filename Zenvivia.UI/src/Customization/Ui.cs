using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System.ComponentModel;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// The leaves every customization screen is assembled from. Controls are built from
/// these rather than declared as a second language: the helpers set layout and
/// automation only, and take every visual from the shared tokens, so a restyle of a
/// leaf is one change here and the screens follow without another markup edit.
/// </summary>
internal static class Ui
{
    /// <summary>Colors by the same token a XAML screen binds to, so the two never drift.</summary>
    public static T Res<T>(this T target, AvaloniaProperty property, string token) where T : AvaloniaObject
    {
        // The resource key is the token with the prefix, e.g. "Surface" looks up "Nk.Surface". A
        // dynamic resource follows theme changes without a rebuild.
        target[!property] = new DynamicResourceExtension("Nk." + token);
        return target;
    }

    public static T Named<T>(this T control, string name) where T : Control
    {
        AutomationProperties.SetName(control, name);
        return control;
    }

    public static T Tip<T>(this T control, string text) where T : Control
    {
        // Empty text removes the tip rather than showing an empty one.
        ToolTip.SetTip(control, string.IsNullOrEmpty(text) ? null : text);
        return control;
    }

    public static T Margin<T>(this T control, double left, double top, double right, double bottom) where T : Control
    {
        control.Margin = new Thickness(left, top, right, bottom);
        return control;
    }

    public static T Margin<T>(this T control, double horizontal, double vertical) where T : Control
    {
        control.Margin = new Thickness(horizontal, vertical);
        return control;
    }

    /// <summary>A left-aligned column no wider than a form reads comfortably.</summary>
    public static T FormColumn<T>(this T control) where T : Control
    {
        // Wider windows leave the extra space to the right instead of stretching fields.
        control.MaxWidth = 640;
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }

    public static T Dock<T>(this T control, Dock side) where T : Control
    {
        DockPanel.SetDock(control, side);
        return control;
    }

    public static T Column<T>(this T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    public static T Row<T>(this T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>A text block in one of the shared type styles.</summary>
    public static TextBlock Text(string text, string style = "label", string? color = null,
        bool wrap = false, bool selectable = false, int maxLines = 0)
    {
        // The selectable variant derives from TextBlock, so callers get the same type either way.
        var block = selectable ? (TextBlock)new SelectableTextBlock() : new TextBlock();
        block.Text = text;
        Typeface(block, style);
        // Applied after the type style, so an explicit color overrides the strong color that
        // headings and titles set.
        if (color != null) block.Res(TextBlock.ForegroundProperty, color);
        if (wrap) block.TextWrapping = TextWrapping.Wrap;
        // Zero or a negative value means no line limit. Otherwise overflow ends in an ellipsis.
        if (maxLines > 0)
        {
            block.MaxLines = maxLines;
            block.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        return block;
    }

    /// <summary>Size, weight, family and emphasis of a named type style; unknown names read as a label.</summary>
    public static void Typeface(TextBlock block, string style)
    {
        // Any name not listed falls through to the plain label: 13, normal weight, proportional.
        var (size, weight, isMono) = style switch
        {
            "labelStrong" => (13d, FontWeight.Medium, false),
            "caption" => (12d, FontWeight.Normal, false),
            "captionStrong" => (12d, FontWeight.Medium, false),
            "micro" => (11d, FontWeight.Medium, false),
            "heading" => (17d, FontWeight.SemiBold, false),
            "title" => (20d, FontWeight.SemiBold, false),
            "proseStrong" => (15d, FontWeight.SemiBold, false),
            "code" => (13d, FontWeight.Normal, true),
            "codeSmall" => (12d, FontWeight.Normal, true),
            _ => (13d, FontWeight.Normal, false)
        };
        block.FontSize = size;
        block.FontWeight = weight;
        if (isMono) block.Res(TextBlock.FontFamilyProperty, "FontMono");
        if (style is "heading" or "title" or "proseStrong") block.Res(TextBlock.ForegroundProperty, "TextStrong");
        if (style == "title") block.LetterSpacing = -0.3;
    }

    /// <summary>A section heading in the shared group label style.</summary>
    public static TextBlock GroupLabel(string text) => new() { Classes = { "groupLabel" }, Text = text };

    /// <summary>A glyph resolved from its symbol name.</summary>
    public static Icon Icon(string symbol, double size = 16, string color = "TextSecondary",
        double stroke = 1.4)
    {
        var icon = new Icon { Size = size, StrokeWidth = stroke, VerticalAlignment = VerticalAlignment.Center };
        Symbol.SetName(icon, symbol);
        return icon.Res(Design.Icon.ForegroundProperty, color);
    }

    public static Button Button(string title, string style, Action action) =>
        new Button { Classes = { style }, Content = title, Command = new Command(action) };

    /// <summary>
    /// The command sees a synchronous action. The task runs on unawaited, and its failures never
    /// reach the button.
    /// </summary>
    public static Button Button(string title, string style, Func<Task> action) =>
        Button(title, style, () => Detached.Run(action));

    public static StackPanel Stack(double spacing, params Control?[] children) => Fill(new StackPanel { Spacing = spacing }, children);

    /// <summary>A row of controls, vertically centered so mixed heights line up on one axis.</summary>
    public static StackPanel Line(double spacing, params Control?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children)
        {
            if (child == null) continue;
            // Centering is only a default. An alignment the caller set explicitly is kept.
            if (!child.IsSet(Layoutable.VerticalAlignmentProperty)) child.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>Text fills the remaining width and the control sits at its natural size on the right.</summary>
    public static Grid Sides(Control left, Control? right, double gap = 12)
    {
        // The left column takes all remaining width, and the right column sizes to its content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        if (!left.IsSet(Layoutable.VerticalAlignmentProperty)) left.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(left);
        // Without a right control, the left one has the whole row.
        if (right == null) return row;
        if (!right.IsSet(Layoutable.VerticalAlignmentProperty)) right.VerticalAlignment = VerticalAlignment.Center;
        // Only the left margin is replaced by the gap. The caller's top, right and bottom margins
        // survive.
        right.Margin = new Thickness(gap, right.Margin.Top, right.Margin.Right, right.Margin.Bottom);
        row.Children.Add(right.Column(1));
        return row;
    }

    private static T Fill<T>(T panel, Control?[] children) where T : Panel
    {
        foreach (var child in children)
            if (child != null) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// A rounded surface that clips its content, filled and optionally outlined
    /// from the shared tokens.
    /// </summary>
    public static Border Surface(Control child, double radius, string fill = "Surface",
        string? stroke = "Hairline", Thickness padding = default)
    {
        var surface = new Border { Child = child, CornerRadius = new CornerRadius(radius), Padding = padding };
        // Content cannot paint past the surface's edge.
        surface.ClipToBounds = true;
        surface = surface.Res(Border.BackgroundProperty, fill);
        if (stroke != null)
        {
            // A border thickness is set only with a stroke, so an unoutlined surface does not lose
            // a pixel to an invisible rim.
            surface.BorderThickness = new Thickness(1);
            surface.Res(Border.BorderBrushProperty, stroke);
        }
        return surface;
    }

    /// <summary>A card in the shared card style; the padding leaves room for its one-pixel rim.</summary>
    public static Border Card(Control child, double padding = 16) => new Border
    {
        Classes = { "card" },
        Child = child,
        Padding = new Thickness(Math.Max(0, padding - 1))
    };

    /// <summary>
    /// Segmented tabs bound to a model. A change made anywhere else lands in the
    /// control, and a choice made here is handed back through the callback. A
    /// redundant echo — the control re-adopting what the model already has — is
    /// dropped rather than handed back, so the model only ever changes on a genuine choice.
    /// </summary>
    public static SegmentedTabs Tabs<T>(INotifyPropertyChanged source, Func<T> read, Action<T> write,
        params (T Value, string Title)[] tabs)
    {
        var control = new SegmentedTabs
        {
            ItemsSource = tabs.Select(t => new SegmentedTabs.Tab(t.Value, t.Title)).ToList(),
            Selection = read(),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        control.PropertyChanged += (_, change) =>
        {
            // A selection that is null or not a T is ignored. A selection equal to the model's is
            // an echo and is not written back.
            if (change.Property == SegmentedTabs.SelectionProperty
                && change.NewValue is T selected
                && !EqualityComparer<T>.Default.Equals(selected, read()))
                write(selected);
        };
        return control.Watch(source, item =>
        {
            var value = read();
            // Compared with object.Equals on the boxed selection, so equal values do not reassign
            // it and raise another change.
            if (!Equals(item.Selection, value)) item.Selection = value;
        });
    }

    /// <summary>
    /// A two-state switch: one ToggleButton in the shared switch style, bound to a model.
    /// </summary>
    public static ToggleButton Switch(string name, INotifyPropertyChanged source,
        Func<bool> read, Action<bool> write)
    {
        var toggle = new ToggleButton { Classes = { "switch" }, IsChecked = read(), VerticalAlignment = VerticalAlignment.Center }.Named(name);
        toggle.Click += (_, _) =>
        {
            // A button toggles its own state on click, which would leave the control
            // showing the inverse of the model. Restore first so the write sees the
            // control's unchanged state, and the reactive refresh reaffirms it after.
            var desired = toggle.IsChecked == true;
            toggle.IsChecked = read();
            // If the model accepts the write, the watch below moves the switch. If it declines,
            // the switch keeps showing the model.
            if (desired != read()) write(desired);
        };
        return toggle.Watch(source, item => item.IsChecked = read());
    }
}
