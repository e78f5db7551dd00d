/*
 * Builds the Avalonia controls for the transcriber views through small static factories and
 * extension helpers. Colors, fonts and shadows are bound by key through Res, so they follow
 * resource changes made after creation. Layout helpers (Row, Column, Dock, With) are combined into
 * larger pieces such as CheckRow, Disclosure, InlineNotice and NoticeBar. MeetingTone values are
 * mapped either to KitTone or to an icon and color pair. Select and SetFilterTitle update controls
 * that already exist, and KeepingFocus wraps a re-render so keyboard focus can survive a rebuilt
 * subtree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal static class Ui
{
    /// <summary>
    /// Every key gets the "Nk." prefix, so Res("Text") resolves the resource "Nk.Text". Because it
    /// is a dynamic resource, a bound property updates when that resource changes.
    /// </summary>
    public static DynamicResourceExtension Res(string key) => new("Nk." + key);

    /// <summary>
    /// Any tone without its own arm falls back to KitTone.Neutral.
    /// </summary>
    public static KitTone Kit(MeetingTone tone) => tone switch
    {
        MeetingTone.Accent => KitTone.Accent,
        MeetingTone.Success => KitTone.Success,
        MeetingTone.Warning => KitTone.Warning,
        MeetingTone.Danger => KitTone.Danger,
        _ => KitTone.Neutral,
    };

    /// <summary>
    /// classes is space-separated and empty entries are dropped, so "label  muted" adds two
    /// classes. A null color skips the foreground binding and the text keeps its inherited brush.
    /// Text that does not wrap is trimmed with an ellipsis.
    /// </summary>
    public static TextBlock Text(string text, string classes = "label", string color = "Text", bool wrap = false)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        foreach (var classId in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            label.Classes.Add(classId);
        }
        if (color is not null) label.Bind(TextBlock.ForegroundProperty, Res(color));
        if (wrap) label.TextWrapping = TextWrapping.Wrap;
        else label.TextTrimming = TextTrimming.CharacterEllipsis;
        return label;
    }

    /// <summary>
    /// The [!Property] indexer binds the property to the dynamic resource instead of assigning a
    /// one-time value.
    /// </summary>
    public static TextBlock Mono(string text, string color) => new()
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
        [!TextBlock.FontFamilyProperty] = Res("FontMono"),
        [!TextBlock.ForegroundProperty] = Res(color),
    };

    public static StackPanel Column(double spacing, params Control[] children) =>
        Stack(Orientation.Vertical, spacing, children);

    public static StackPanel Row(double spacing, params Control[] children) =>
        Stack(Orientation.Horizontal, spacing, children);

    /// <summary>
    /// OfType&lt;Control&gt;() drops null entries, so callers can pass optional children as null.
    /// Disclosure relies on this for a missing trailing control, and InlineNotice for null actions.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, double spacing, Control[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = spacing };
        panel.Children.AddRange(children.OfType<Control>());
        return panel;
    }

    /// <summary>
    /// DockPanel fills the remaining space with its last child by default, which is why fill is
    /// added after the docked sides. A null side is simply left out.
    /// </summary>
    public static DockPanel Dock(this Control fill, Control? left = null, Control? right = null)
    {
        var dock = new DockPanel();
        if (left is not null) { DockPanel.SetDock(left, Avalonia.Controls.Dock.Left); dock.Children.Add(left); }
        if (right is not null) { DockPanel.SetDock(right, Avalonia.Controls.Dock.Right); dock.Children.Add(right); }
        dock.Children.Add(fill);
        return dock;
    }

    /// <summary>
    /// Only arguments that are given are applied, so the control's existing Margin and Width are
    /// otherwise kept. name sets the automation name, not the Name property. The same instance is
    /// returned for chaining.
    /// </summary>
    public static T With<T>(this T control, Thickness? margin = null, double? width = null, string? name = null)
        where T : Control
    {
        if (margin is { } explicitMargin) control.Margin = explicitMargin;
        if (width is { } explicitWidth) control.Width = explicitWidth;
        if (name is not null) AutomationProperties.SetName(control, name);
        return control;
    }

    /// <summary>
    /// The border gets a fixed extent of 1 on one axis and stretches on the other. The default
    /// gives a horizontal divider of height 1, and vertical gives a line of width 1.
    /// </summary>
    public static Border Hairline(bool vertical = false)
    {
        var border = new Border();
        AvaloniaProperty extentProperty = vertical ? Layoutable.WidthProperty : Layoutable.HeightProperty;
        border[extentProperty] = 1d;
        border[!Border.BackgroundProperty] = Res("Hairline");
        return border;
    }

    /// <summary>
    /// The padding is reduced by one on each side, so the default 16 becomes 15.
    /// </summary>
    public static Border Card(Control content, double padding = 16)
    {
        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(padding - 1),
            Child = content,
        };
        return card;
    }

    /// <summary>
    /// Raw accessibility view keeps the icon out of the automation tree. The surrounding control
    /// carries the accessible name instead.
    /// </summary>
    public static Design.Icon Icon(string symbol, double size, string color, double stroke = 1.4)
    {
        var icon = new Design.Icon
        {
            Size = size, StrokeWidth = stroke, VerticalAlignment = VerticalAlignment.Center,
            [!Design.Icon.ForegroundProperty] = Res(color),
        };
        Symbol.SetName(icon, symbol);
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        return icon;
    }

    /// <summary>
    /// When help is given, it is used both as the tooltip and as the automation name.
    /// </summary>
    public static Button Button(object content, string classes,
        Action onClick, bool isEnabled = true, string? help = null)
    {
        var button = new Button { Content = content, IsEnabled = isEnabled };
        foreach (var classId in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            button.Classes.Add(classId);
        }

        button.Click += (_, _) => onClick();
        if (help is not null)
        {
            ToolTip.SetTip(button, help);
            AutomationProperties.SetName(button, help);
        }
        return button;
    }

    /// <summary>
    /// This adapts an async delegate to the Action overload. The returned Task is started and not
    /// awaited.
    /// </summary>
    public static Button Button(object content, string classes, Func<Task> onClick, bool isEnabled = true, string? help = null) =>
        Button(content, classes, () => { onClick(); }, isEnabled, help);

    public static IconButton IconButton(string symbol, string help, Action onClick, bool isEnabled = true)
    {
        var button = new IconButton { Symbol = symbol, Help = help, IsEnabled = isEnabled };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Both the tabs' Selection and each tab's IsChecked are synced, and a value is written only
    /// when it differs, so unchanged properties raise no change notifications. Static Equals
    /// compares boxed ids by value and accepts nulls.
    /// </summary>
    public static void Select(SegmentedTabs tabs, object selection)
    {
        if (!Equals(tabs.Selection, selection)) tabs.Selection = selection;
        foreach (var tab in tabs.Items.OfType<SegmentedTab>())
        {
            var expected = Equals(tab.Id, selection);
            if (tab.IsChecked != expected) tab.IsChecked = expected;
        }
    }

    // Busy-or-title. The spinner is additive to the resting label.
    public static object Busy(string title, bool isBusy) =>
        !isBusy ? title : Row(6, new Control[]
        {
            new BusySpinner(), new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center },
        });

    /// <summary>
    /// The menu is attached as the button's Flyout, so a click opens it without a handler.
    /// </summary>
    public static IconButton MoreMenu(string help, params MenuAction[] actions) =>
        new IconButton { Symbol = "ellipsis", Help = help, Flyout = Menu(actions) };

    /// <summary>
    /// Each item's IsEnabled is read once, when the menu is built. Later changes to the action are
    /// not reflected until the menu is rebuilt.
    /// </summary>
    public static MenuFlyout Menu(IEnumerable<MenuAction> actions)
    {
        var menu = new MenuFlyout();
        foreach (var action in actions)
        {
            // A null action is a separator.
            if (action is null) { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem { Header = action.Title, IsEnabled = action.IsEnabled };
            item.Click += (_, _) => action.Run();
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// The title starts empty until SetFilterTitle is called. The flyout opens below the button,
    /// aligned to its left edge.
    /// </summary>
    public static Button FilterButton(string help, Control content)
    {
        // The title is kept in Tag so SetFilterTitle updates it in place
        // instead of replacing the Content.
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var filter = new Button
        {
            Classes = { "secondary" },
            Content = Row(6, title, Icon("chevron.down", 10, "TextSecondary", 1.6)),
            Tag = title,
        };
        filter.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            FlyoutPresenterClasses = { "menu" },
            Content = new Border { Padding = new Thickness(8), Child = content },
        };
        AutomationProperties.SetName(filter, help);
        return filter;
    }

    /// <summary>
    /// This works only on buttons built by FilterButton. Any other Tag makes the cast or the
    /// dereference throw.
    /// </summary>
    public static void SetFilterTitle(Button filter, string title) =>
        ((TextBlock)filter.Tag!).Text = title;

    /// <summary>
    /// The glyph docks left, an optional trailing control docks right, and the title column fills
    /// the space between. A caption is added only for a non-empty subtitle. The trailing control's
    /// margin is overwritten, and the automation name defaults to the title.
    /// </summary>
    public static Button CheckRow(string title, CheckState state, Action onClick,
        string? subtitle = null, Control? trailing = null, bool isEnabled = true,
        string? name = null)
    {
        var text = Column(1, new Control[] { Text(title) });
        if (!string.IsNullOrEmpty(subtitle)) text.Children.Add(Text(subtitle!, "caption", "TextSecondary"));
        text.VerticalAlignment = VerticalAlignment.Center;
        var guide = new CheckGlyph { State = state, Margin = new Thickness(0, 0, 12, 0) };
        if (trailing is not null) trailing.Margin = new Thickness(8, 0, 0, 0);
        var button = Button(Dock(text, guide, trailing), "ghost trRow", onClick, isEnabled);
        button.Padding = new Thickness(12, 7);
        AutomationProperties.SetName(button, name ?? title);
        return button;
    }

    // A sidebar section header. `isExpanded` turns the chevron and sets the
    // reported help text.
    public static Button Disclosure(string title, int? count, bool isExpanded,
        Action toggle, Control? trailing = null)
    {
        // The chevron points right when collapsed and is rotated 90 degrees to point down when
        // expanded.
        var chevron = Icon("chevron.right", 12, "TextSecondary", 1.8);
        chevron.RenderTransform = new RotateTransform(isExpanded ? 90 : 0);
        // trailing may be null here; Row drops it, leaving only the chevron.
        var right = Row(8, trailing!, chevron);
        var left = Row(8, Text(title, "labelStrong", "TextStrong"));
        // The count is shown only when it is non-null, formatted with the invariant culture so it
        // does not depend on the user's locale.
        if (count is { } explicitCount)
        {
            left.Children.Add(Text(explicitCount.ToString(CultureInfo.InvariantCulture), "label", "TextSecondary"));
        }
        var button = Button(Dock(left, null, right), "ghost trRow", toggle, true);
        button.CornerRadius = new CornerRadius(0);
        button.Padding = new Thickness(16, 12);
        AutomationProperties.SetName(button, title);
        // The help text reports the state in Russian, "expanded" or "collapsed".
        AutomationProperties.SetHelpText(button, isExpanded ? "Развёрнуто" : "Свёрнуто");
        return button;
    }

    /// <summary>
    /// The font size is 40% of the diameter, so the default 24 gives 9.6.
    /// </summary>
    public static Border Avatar(string name, double size = 24)
    {
        var label = new TextBlock
        {
            Text = MeetingRules.Initials(name), FontSize = size * 0.4, FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = Res("Text"),
        };
        return Circle(label, size);
    }

    private static Border Circle(Control content, double size)
    {
        // MinWidth rather than Width lets wider content, such as a "+12" badge, stretch the circle
        // into a pill. A radius of half the size makes it round at the minimum width.
        var circle = new Border
        {
            MinWidth = size, Height = size, CornerRadius = new CornerRadius(size / 2), BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center, Child = content,
            [!Border.BackgroundProperty] = Res("SurfaceRaised"),
            [!Border.BorderBrushProperty] = Res("Canvas"),
        };
        AutomationProperties.SetAccessibilityView(circle, AccessibilityView.Raw);
        return circle;
    }

    /// <summary>
    /// At most three avatars are drawn. Each one after the first is pulled left by 18% of the size
    /// to overlap its neighbour; at 24 the margin is -4.32. With five names you get three avatars
    /// plus a "+2" badge. An empty list gives an empty panel.
    /// </summary>
    public static StackPanel AvatarStack(IReadOnlyList<string> names, double size = 24)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
        };
        var overlap = new Thickness(-size * 0.18, 0, 0, 0);
        foreach (var avatar in names.Take(3).Select(name => Avatar(name, size)))
        {
            if (panel.Children.Count > 0) avatar.Margin = overlap;
            panel.Children.Add(avatar);
        }
        if (names.Count > 3)
        {
            var more = new TextBlock
            {
                Text = $"+{names.Count - 3}", FontSize = size * 0.38, FontWeight = FontWeight.Medium,
                Margin = new Thickness(3, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.ForegroundProperty] = Res("TextSecondary"),
            };
            var badge = Circle(more, size);
            badge.Margin = overlap;
            panel.Children.Add(badge);
        }
        return panel;
    }

    public static Border SourceIcon(bool isTelemost, double size = 32)
    {
        // isTelemost chooses between inline path data and a named symbol. The glyph is 56% of the
        // tile and the corner radius 28%, so a 32 tile gives a 17.92 glyph with 8.96 corners.
        var icon = Icon(isTelemost
                ? "M4 6h10a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2z M16 10.5l5.2-3.2a.5.5 0 0 1 .8.4v8.6a.5.5 0 0 1-.8.4L16 13.5"
                : "waveform",
            size * 0.56, "TextSecondary", 1.2);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var tile = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28), Child = icon,
            [!Border.BackgroundProperty] = Res("SurfaceRaised"),
        };
        AutomationProperties.SetName(tile, isTelemost ? "Яндекс Телемост" : "Встреча");
        return tile;
    }

    public static StackPanel LabeledValue(string label, string value) =>
        Column(2, Text(label, "caption", "TextSecondary"), Text(value));

    public static Border InlineNotice(string text, MeetingTone tone = MeetingTone.Danger, params Control[] actions)
    {
        // Danger and Warning share one symbol but use different colors. Any unlisted tone gets an
        // info symbol in secondary text color.
        var (symbol, color) = tone switch
        {
            MeetingTone.Danger => ("exclamationmark.triangle", "Danger"),
            MeetingTone.Warning => ("exclamationmark.triangle", "Warning"),
            MeetingTone.Success => ("M2 12a10 10 0 1 0 20 0a10 10 0 1 0-20 0 M8 12.5l2.7 2.7L16 9.5", "Success"),
            MeetingTone.Accent => ("info.circle", "AccentText"),
            _ => ("info.circle", "TextSecondary"),
        };
        // The action row is built only when at least one action is non-null, and null entries
        // inside it are dropped. With no actions, the text fills up to the right edge.
        Control? actionItems = actions.Any(action => action is not null)
            ? Row(12, actions).With(margin: new Thickness(12, 0, 0, 0))
            : null;
        var body = Dock(
            Text(text, wrap: true),
            With(Icon(symbol, 16, color), margin: new Thickness(0, 0, 12, 0)),
            actionItems);
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(11, 9),
            Child = body,
            [!Border.BackgroundProperty] = Res("Surface"),
            [!Border.BorderBrushProperty] = Res("Hairline"),
        };
    }

    // A dismissible notice capsule, bottom-center, with a close button.
    public static Control NoticeBar(Notice notice, Action dismiss)
    {
        // The message text is also set as its own automation name.
        var body = Row(12, new Control[]
        {
            new ToneDot { Tone = Kit(notice.Tone) },
            Text(notice.Text, wrap: true).With(name: notice.Text),
            IconButton("xmark", "Скрыть сообщение", dismiss),
        });
        body.Margin = new Thickness(16, 4, 4, 4);
        var radius = new CornerRadius(12);
        // Two borders with the same radius are stacked in one Panel. The first draws only the
        // shadow, and the second draws the background, the outline and the content on top of it.
        // The capsule is at most 560 wide, centered, and 24 above the bottom edge.
        return new Panel
        {
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 24),
            Children =
            {
                new Border { CornerRadius = radius, [!Border.BoxShadowProperty] = Res("Elevation.Raised") },
                new Border
                {
                    CornerRadius = radius, BorderThickness = new Thickness(1), Child = body,
                    [!Border.BackgroundProperty] = Res("Backdrop"),
                    [!Border.BorderBrushProperty] = Res("HairlineStrong"),
                },
            },
        };
    }

    // Re-renders the content under root and restores keyboard focus to the
    // control that held it, if that control is still in the visual tree.
    public static void KeepingFocus(Control root, Action render)
    {
        // Focus is captured before render runs, because render may rebuild or detach the focused
        // control.
        var focused = TopLevel.GetTopLevel(root)?.FocusManager?.GetFocusedElement() as Control;
        // Focus is restored only if it was inside root; focus elsewhere in the window is left
        // alone.
        var inside = focused is not null && root.IsVisualAncestorOf(focused);
        render();
        // Returns early if focus was outside root, or if the control still has focus after
        // rendering.
        if (!inside || focused is null || focused.IsFocused) return;
        // A detached control gets one forced layout pass so pending tree changes are applied.
        // Attachment is then checked again, and a control that is still detached is not focused.
        if (!focused.IsAttachedToVisualTree()) root.UpdateLayout();
        if (focused.IsAttachedToVisualTree())
        {
            focused.Focus(NavigationMethod.Unspecified);
        }
    }

}
