using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

/// Small pieces the corners of the workspace share: the flash overlay, the small-sheet
/// scaffold, rows, and the plate used when there is nothing to show. Each one is small
/// enough to read in a file on its own, and the pieces of the hub use them by name.
static class Parts
{
    // MARK: Flash

    /// One desk notice floating over the bottom of a split: the coloured dot, the text, a
    /// close button, and a card of its own colour. The hub puts one up for a moment or two
    /// so an outcome that has no row to live in — stopped, deleted, hidden, the dry code —
    /// still says what happened instead of looking like a glitch.
    public static Control NoticeBar(Notice notice, System.Action onClose) => Ui.Named(
        Ui.Classes(new Border
        {
            MaxWidth = 520D,
            Padding = new Thickness(16, 12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new DockPanel
            {
                Children =
                {
                    Ui.Align(Ui.Margin(Ui.Docked(Ui.Named(Ui.Classes(new Button
                    {
                        Width = 20D,
                        Height = 20D,
                        Padding = new Thickness(0),
                        Content = Ui.Icon("xmark", 12D, "Nk.TextSecondary"),
                        Command = Ui.Do(onClose)
                    }, "ghost"), "Скрыть уведомление"), Dock.Right), 12, 0, 0, 0), VerticalAlignment.Top),
                    Ui.Align(Ui.Margin(Ui.Docked(new Zenvivia.UI.Kit.ToneDot { Tone = StatusTones.ToKit(notice.Tone) }, Dock.Left), 0,6,8,0), VerticalAlignment.Top),
                    Ui.Brush(Ui.Wrapped(Ui.Text(notice.Text, "label")), TextBlock.ForegroundProperty, "Nk.Text")
                }
            }
        }, "noticeBar"), notice.Text);

    /// A notice over the bottom of a split, timed off its own screen task.
    public static Control NoticeOverlay(ProjectsHub hub)
    {
        // The key is the notice's Id, not its text, so the bar and its timer are rebuilt whenever
        // a different notice takes the slot, even one with the same words.
        var overlay = Ui.Switch(
            () => hub.Notice?.Id,
            _ =>
            {
                // Read again inside the builder: when the hub holds no notice, nothing is returned
                // and the overlay shows nothing.
                if (hub.Notice is not { } notice) return null;
                // Its own task, keyed to the notice: it starts with the overlay, ends with the
                // screen, and naming a dismissal that has already happened is a no-op. A warning
                // lingers, because a reason is what the eye is still travelling to.
                Ui.Live(async cancellation =>
                {
                    // Warning and Danger stay up 8 seconds, every other tone 4. When the screen
                    // ends first, the delay throws on cancellation and the dismissal below is
                    // never reached.
                    await Task.Delay(TimeSpan.FromSeconds(notice.Tone is StatusTone.Warning or StatusTone.Danger ? 8 : 4), cancellation);
                    // Dismisses the captured notice's Id rather than whatever the hub holds by
                    // then, so a late timer cannot clear a newer notice.
                    hub.DismissNotice(notice.Id);
                });
                return NoticeBar(notice, () => hub.DismissNotice(notice.Id));
            });
        // Pinned to the bottom, 32 in from each side and 16 up from the edge, so it floats over
        // the split without touching its frame.
        overlay.VerticalAlignment = VerticalAlignment.Bottom;
        overlay.Margin = new Thickness(32, 0, 32, 16);
        return overlay;
    }

    // MARK: Sheet scaffolds

    /// A confirmation gate: what happens, who carries it, and the way back. Destructive
    /// actions reverse where they can, so this does not also say "can't be undone" — the
    /// sheet names the cost, not the escape.
    public static SheetScaffold ConfirmSheet(string title, string message, System.Action onConfirm, System.Action onCancel,
        string confirmTitle = "Удалить", Func<string>? error = null, Func<bool>? isBusy = null)
    {
        // With no busy check given, the sheet is never busy and both buttons stay enabled.
        var busy = isBusy ?? (() => false);
        var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", onCancel), () => !busy());
        var apply = Ui.Enabled(Ui.Button(confirmTitle, "primary", onConfirm), () => !busy());
        // As the default button, Enter confirms while the button is enabled.
        apply.IsDefault = true;
        var content = Ui.Column(12, Paragraph(message, "Nk.Text"));
        // The error line is added only when an error source is given, and shown only while it
        // returns text, which is what makes the `!` inside hold.
        if (error is not null) content.Children.Add(Ui.When(() => error() is not null, () => InlineError(() => error()!)));
        // Closing the sheet runs the same action as Отмена, so there is one way back.
        return new SheetScaffold { Title = title, CloseCommand = Ui.Do(onCancel), Width = 460D,
            Footer = { cancel, apply }, Content = content };
    }

    /// One name, one job, cancel or save — rename, create what a picker offered, name a
    /// branch.
    public static SheetScaffold RenameSheet(string title, string fieldLabel, Func<string> read, Action<string> write,
        Func<string?> error, Func<bool> isBusy, System.Action onSubmit, System.Action onCancel)
    {
        var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", onCancel), () => !isBusy());
        // Save stays off for empty or whitespace-only input: "  " trims to length 0.
        var save = Ui.Enabled(Ui.Button("Сохранить", "primary", onSubmit), () => !isBusy() && read().Trim().Length > 0);
        save.IsDefault = true;
        return new SheetScaffold { Title = title, CloseCommand = Ui.Do(onCancel), Width = 460D,
            Footer = { cancel, save },
            Content = Ui.Column(12,
            [
                new FormField { Label = fieldLabel, Content = Ui.OnSubmit(Ui.Bound(new TextInput(), read, write), onSubmit) },
                Ui.When(() => error() is not null, () => InlineError(error))
            ]) };
    }

    // MARK: Copy

    public static TextBlock Paragraph(string text, string brush = "Nk.TextSecondary") =>
        Spaced(Ui.Brush(Ui.Wrapped(Ui.Text(text, "label")), TextBlock.ForegroundProperty, brush));

    /// <summary>
    /// Takes a function so the message can change while the line is on screen.
    /// </summary>
    public static TextBlock InlineError(Func<string?> text) =>
        Ui.Brush(Ui.Wrapped(Ui.Text(text, "caption")), TextBlock.ForegroundProperty, "Nk.DangerText");
    /// <summary>
    /// Fixed text goes through the same path as live text.
    /// </summary>
    public static TextBlock InlineError(string? text) => InlineError(() => text);

    public static TextBlock HintText(string text) => Paragraph(text, "Nk.TextSecondary");
    /// <summary>
    /// Same styling as `Paragraph`, but for text that changes; keep the two in step.
    /// </summary>
    public static TextBlock HintText(Func<string> text) =>
        Spaced(Ui.Brush(Ui.Wrapped(Ui.Text(text, "label")), TextBlock.ForegroundProperty, "Nk.TextSecondary"));

    /// A little breathing room between visual lines, since a wrapped form line reads like
    /// one filed row set against the next. `LineHeight` is the block's height, not the
    /// height between its lines, and the gap is taken back from the bottom so the next
    /// control keeps the geometry it was designed against.
    private static TextBlock Spaced(TextBlock block, double spacing = 3D)
    {
        block.LineSpacing = spacing;
        // With the default spacing of 3, the bottom margin is -3.
        block.Margin = new Thickness(0, 0, 0, -spacing);
        return block;
    }

    // MARK: Plates

    /// "Не найдено" — Projects' small plate over a box that has nothing in it; distinct
    /// from `ZeroState`,
    /// which says "no such thing exists at all".
    public static Control NothingFound(string symbol, string title, string message, string actionTitle, System.Action action)
    {
        var text = Ui.Brush(Ui.Wrapped(Ui.Text(message, "label")), TextBlock.ForegroundProperty, "Nk.TextSecondary");
        text.TextAlignment = TextAlignment.Center;
        // Capped at 380 so a long message wraps into a centred block instead of running the width
        // of the box.
        text.MaxWidth = 380D;
        var column = Ui.Column(12,
            Ui.Align(Ui.Icon(symbol, 36, "Nk.TextSecondary"), HorizontalAlignment.Center),
            Ui.Align(Ui.Text(title, "heading"), HorizontalAlignment.Center),
            Ui.Align(text, HorizontalAlignment.Center),
            Ui.Margin(Ui.Align(Ui.Button(actionTitle, "secondary", action), HorizontalAlignment.Center), 0, 4, 0, 0));
        column.Margin = new Thickness(32);
        column.HorizontalAlignment = HorizontalAlignment.Center;
        column.VerticalAlignment = VerticalAlignment.Center;
        return column;
    }

    /// The plate where its server declined to say: a warning triangle, the words, and the
    /// one action that pays — try again. The cure is the button, not the transcript.
    public static Control InlineFailure(Func<string> text, Func<Task>? retry = null)
    {
        // Docked children must come before the text. The last child of a DockPanel fills what is
        // left, so the text goes in last.
        var cells = new DockPanel
        {
            Children =
            {
                Ui.Docked(Ui.Margin(Ui.Icon("exclamationmark.triangle", 16, "Nk.Warning"),0,0,12,0), Dock.Left)
            }
        };
        // The retry button appears only when there is something to retry.
        if (retry is not null)
            cells.Children.Add(Ui.Align(Ui.Margin(Ui.Docked(Ui.Button("Повторить", "secondary", retry), Dock.Right), 12, 0, 0, 0), VerticalAlignment.Center));
        // Added last so it takes the width between the icon and the button.
        cells.Children.Add(Ui.Align(Ui.Brush(Ui.Wrapped(Ui.Text(text, "label")), TextBlock.ForegroundProperty, "Nk.Text"), VerticalAlignment.Center));
        return Ui.Classes(new Border
        {
            Padding = new Thickness(11),
            Child = cells
        }, "card");
    }
    public static Control InlineFailure(string text, Func<Task>? retry = null) => InlineFailure(() => text, retry);

    // MARK: Menus

    /// The row's company — Сменить ветку, Переименовать, Скрыть, Удалить. The same
    /// (title, symbol, action) sets Projects gave each menu; what each one does, and the
    /// confirm or sheet behind a destructive one, stays the caller's.
    public static MenuFlyout Menu(IReadOnlyList<MenuAction> actions)
    {
        var flyout = new MenuFlyout();
        foreach (var action in actions)
        {
            var item = new MenuItem
            {
                Header = action.Title,
                Icon = Ui.Icon(action.Symbol, 14D, action.IsDestructive ? "Nk.DangerText" : "Nk.TextSecondary"),
                IsEnabled = !action.IsDisabled
            };
            // A destructive item tints its header as well as its icon.
            if (action.IsDestructive) Ui.Brush(item, TemplatedControl.ForegroundProperty, "Nk.DangerText");
            // A disabled item raises no Click, so the action runs only for enabled entries.
            item.Click += (_, _) => action.Action();
            flyout.Items.Add(item);
        }
        return flyout;
    }

    /// The `ellipsis` a Projects quiet button opens the same menu from — the runner panel
    /// and its row, which say what Сменить версию, Перезапустить, Открыть логи and the rest
    /// mean: not one thing per screen.
    public static IconButton ActionMenu(string label, IReadOnlyList<MenuAction> actions, string symbol = "ellipsis")
    {
        var menu = Menu(actions);
        // Opens below the button with its right edge lined up under the button's right edge.
        menu.Placement = PlacementMode.BottomEdgeAlignedRight;
        return new()
        {
            Symbol = ProjectsIcons.Map(symbol), Help = label,
            Flyout = menu
        };
    }

    /// Picks `title` in an open flyout and closes it — the one thing a test can do with a
    /// menu a glass puts up with no window behind it.
    public static bool Press(FlyoutBase? flyout, string title)
    {
        // Returns false for anything that is not a menu built by `Menu`, when no header equals
        // `title`, or when the item is disabled. Only the first item with that title is reached.
        if (flyout is not MenuFlyout menu) return false;
        var item = menu.Items.OfType<MenuItem>().FirstOrDefault(item => Equals(item.Header, title));
        if (item is not { IsEnabled: true }) return false;
        // Raising Click runs the same handler a real click would.
        item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        return true;
    }

    /// One button that keeps its 30pt height and what it picked, opening an in-app list
    /// below itself — `SelectMenu`. The native dropdown drew its own teal check
    /// and a platform row height the rest of the workspace does not have; this one is only
    /// the frame, and the list is the kit's own.
    public static SelectMenu Select<T>(string label, Func<IReadOnlyList<(T Value, string Label)>> options, Func<T> read, Action<T> write, Func<bool>? isDisabled = null)
    {
        // When the current value is not among the options, FirstOrDefault yields a default pair
        // whose Label is null, so the caption falls back to empty.
        var caption = Ui.Brush(Ui.OneLine(Ui.Text(() => options().FirstOrDefault(option => Equals(option.Value, read())).Label ?? "", "label")),
            TextBlock.ForegroundProperty, "Nk.Text");
        var chevron = Ui.Margin(Ui.Docked(Ui.Icon("chevron.up.chevron.down", 12, "Nk.TextSecondary"), Dock.Right), 8, 0, 0, 0);
        // The kit's list works in objects. Values go in boxed and come back cast to T, and each
        // value it hands back is one boxed here.
        var menu = new SelectMenu(() => new List<(object Value, string Label)>(options().Select(option => ((object)option.Value!, option.Label))), () => (object)read()!, value => write((T)value))
        {
            Content = new DockPanel { Children = { chevron, caption } },
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        var named = Ui.Named(Ui.Classes(menu, "select"), label);
        // With no disabled check given, the menu is always enabled.
        if (isDisabled is not null) Ui.Enabled(named, () => !isDisabled());
        return named;
    }

    // MARK: Настройки

    /// One pickable setting. Teal check, a size above the list item: filtering and settings
    /// are switches, so a check is the honest affordance.
    public static Button CheckRow(string title, Func<bool> isOn, System.Action action, string? detail = null, Func<bool>? isDisabled = null, string? help = null, Control? trailing = null)
    {
        // With a detail line, the mark is aligned to the top and dropped by 1 so it sits against
        // the title line. Without one, it is centred on the row.
        var mark = Ui.Align(Ui.Margin(Ui.Docked(CheckMark(isOn), Dock.Left), 0, string.IsNullOrEmpty(detail) ? 0 : 1, 12, 0), string.IsNullOrEmpty(detail) ? VerticalAlignment.Center : VerticalAlignment.Top);
        var words = Ui.Column(2, Ui.Brush(Ui.OneLine(Ui.Text(title, "label")), TextBlock.ForegroundProperty, "Nk.Text"));
        if (!string.IsNullOrEmpty(detail))
        {
            var line = Ui.Wrapped(Ui.Text(detail, "caption secondary"));
            // The detail line is cut at two lines with an ellipsis, so one long detail cannot
            // stretch the row.
            line.MaxLines = 2;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            words.Children.Add(line);
        }
        words.VerticalAlignment = VerticalAlignment.Center;
        var cells = new DockPanel { Children = { mark } };
        // The trailing control docks right before the words are added, so the words fill the
        // middle.
        if (trailing is not null) cells.Children.Add(Ui.Align(Ui.Margin(Ui.Docked(trailing, Dock.Right), 8,0,0,0), VerticalAlignment.Center));
        cells.Children.Add(words);
        var row = Ui.Named(Ui.Classes(new Button { Content = cells, Command = Ui.Do(action), HorizontalContentAlignment = HorizontalAlignment.Stretch }, "checkRow"), title);
        if (isDisabled is not null) Ui.Enabled(row, () => !isDisabled());
        if (help is not null) Ui.Help(row, help);
        return row;
    }

    /// A teal square with a check, or an empty hairline square.
    public static Panel CheckMark(Func<bool> isOn)
    {
        var filled = Ui.Brush(new Border { CornerRadius = new CornerRadius(3.5) }, Border.BackgroundProperty, "Nk.Accent");
        var tick = Ui.Align(Ui.Icon("checkmark", 11, "Nk.Backdrop"), HorizontalAlignment.Center);
        tick.StrokeWidth = 2.4D;
        var empty = Ui.Brush(new Border { CornerRadius = new CornerRadius(3.5), BorderThickness = new Thickness(1.3) }, Border.BorderBrushProperty, "Nk.TextTertiary");
        // Exactly one state shows at a time: the filled square with its tick, or the empty
        // outline.
        Ui.Watch(isOn, on =>
        {
            filled.IsVisible = on;
            tick.IsVisible = on;
            empty.IsVisible = !on;
        });
        return Ui.Hidden(new Panel { Width = 14D, Height = 14D, Children = { filled, tick, empty } });
    }

    /// A monospace box with a hairline — a transcript, a manifest: anything that is a
    /// wall of text already and must stay selectable.
    public static Border CodeBlock(Func<string> text, bool wraps = true, double? maxHeight = null)
    {
        var block = Ui.Brush(new SelectableTextBlock
        {
            FontSize = 12D,
            LineSpacing = 2D,
            Padding = new Thickness(11),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap
        }, TextBlock.FontFamilyProperty, "Nk.FontMono");
        Ui.Brush(block, TextBlock.ForegroundProperty, "Nk.Text");
        Ui.Watch(text, value => block.Text = value);
        // With wrapping on, the horizontal scrollbar is disabled, which gives the text a finite
        // width to wrap against. With Auto, it would measure unbounded and never wrap.
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = wraps ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
                Content = block
            }
        };
        var styled = Ui.Brush(Ui.Brush(border, Border.BackgroundProperty, "Nk.SurfaceSunken"), Border.BorderBrushProperty, "Nk.Hairline");
        // With no cap, the box grows with its text. With a cap, anything past it scrolls
        // vertically.
        if (maxHeight is { } cap) styled.MaxHeight = cap;
        return styled;
    }
    public static Border CodeBlock(string text, bool wraps = true, double? maxHeight = null) => CodeBlock(() => text, wraps, maxHeight);

    // MARK: The icon that names a thing

    /// A repo or a worker as a glyph on a raised tile: one tile style in two sizes is the
    /// whole of knowing which is which.
    public static Border RowIcon(string symbol, double size = 32D) => Ui.Hidden(Ui.Brush(new Border
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.28D),
        Child = Ui.Align(Ui.Icon(symbol, Math.Round(size * 0.53D), "Nk.TextSecondary"), HorizontalAlignment.Center)
    }, Border.BackgroundProperty, "Nk.SurfaceRaised"));

    /// The icon a row wears — the glyph with the worker's status colour cut into its
    /// corner; the word for the status names the whole.
    public static Control RunnerIcon(string status, string symbol = "server.rack", double size = 32D) => Ui.Named(new Panel
    {
        Width = size,
        Height = size,
        Children = { RowIcon(symbol, size),
          Ui.Brush(Ui.Brush(new Ellipse
        {
            Width = 9,
            Height = 9,
            StrokeThickness = 1.5D,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0,0,-2,-2)
        }, Shape.StrokeProperty, "Nk.Canvas"), Shape.FillProperty, status switch
        {
            "online" => "Nk.Success", "offline" => "Nk.Warning",
            "error" => "Nk.Danger", _ => "Nk.TextTertiary"
        }) }
    }, RunnerRules.StatusLabel(status));

    /// One line of the header's meta row — the update date, the file count — with its own
    /// reading of being small.
    public static StackPanel MetaLabel(string symbol, string text) =>
        Ui.Row(4, Ui.Icon(symbol, 13D, "Nk.TextSecondary"), Ui.Text(text, "caption secondary"));

    /// A label, a value, a divider — one line of a properties box. The label takes a share
    /// of the row and the value takes the rest; the value selects, because a hash nobody
    /// can copy still isn't what the box is for.
    public static Control FactRow(string label, Func<string?> value)
    {
        // The label keeps a fixed 200 width and a 16 gap, so values line up from row to row.
        var paired = Ui.Margin(Ui.Docked(Ui.Width(Ui.Text(label, "label secondary"), 200D), Dock.Left), 0, 0, 16, 0);
        var text = Ui.Brush(Ui.Classes(new SelectableTextBlock { TextWrapping = TextWrapping.Wrap }, "label"), TextBlock.ForegroundProperty, "Nk.Text");
        // A null value shows as an empty line, and a later value replaces it in place.
        Ui.Watch(value, next => text.Text = next);
        return new DockPanel { Margin = new Thickness(16, 12), Children = { paired, text } };
    }
    public static Control FactRow(string label, string? value) => FactRow(label, () => value);

    /// The busy label the header's version menus wear: a register of the work, kept at a
    /// section's width so leaving Мощность can put the menus back — while the spinner,
    /// which cannot come back already turning, is hidden and started once it has shown.
    public static StackPanel BusyLabel(string text) => Ui.Named(Ui.Row(8,
        Ui.Hidden(Ui.Brush(new BrandLoader { Width = 16, Height = 16 }, BrandLoader.ForegroundProperty, "Nk.TextSecondary")),
        Ui.Text(text, "caption secondary")), text);

    /// A small label over a group, the setting sections' voice.
    public static TextBlock GroupLabel(string text) => Ui.Text(text, "groupLabel");

    /// Rows, not a list: a remembered width reads as one of the panel's moving parts, a set
    /// of owned boxes reads as the panel.
    public static RowGroup Group(params Control[] rows)
    {
        var group = new RowGroup();
        // Null entries are skipped, so a caller can pass a conditional row as null. The remaining
        // rows keep their order.
        foreach (var row in rows)
            if (row is not null) group.Items.Add(row);
        return group;
    }
}
