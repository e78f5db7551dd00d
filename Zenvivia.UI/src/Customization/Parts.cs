using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Production presentation shared by every infrastructure area: the identity avatar, the top notice, empty-state guidance,
/// grouped rows, the inline processing placeholder, the recoverable-failure block and the result sheets. They preserve the
/// established geometry and tones, so a feature keeps its look while its source stops owning rendering.
/// </summary>
internal static class Parts
{
    /// <summary>How long a success notice stays before it clears itself.</summary>
    public static readonly TimeSpan NoticeLifetime = TimeSpan.FromSeconds(6);

    /// <summary>The square brand label shown at 32 points, mirroring the WinUI identity avatar.</summary>
    public static Border SymbolAvatar(string symbol, double size = 32) => Ui.Res(
        new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.28),
            Child = Ui.Icon(symbol, Math.Round(size * 0.5), "TextSecondary", 1.2),
            VerticalAlignment = VerticalAlignment.Center,
        },
        Border.BackgroundProperty,
        "SurfaceRaised");

    /// <summary>The end-of-work note: a readable description with a tone dot and a manual close control. Success clears itself elsewhere and
    /// destructive failure persists until closed.</summary>
    public static Border NoticeBanner(Notice notice, Action onClose)
    {
        var text = Ui.Stack(2, Ui.Text(notice.Title, "labelStrong", "Text", wrap: true));
        // A null or empty detail adds no caption line.
        if (!string.IsNullOrEmpty(notice.Detail))
        {
            text.Children.Add(Ui.Text(notice.Detail, "caption", "TextSecondary", wrap: true));
        }

        // Top alignment keeps the text level with the top-aligned dot and close button when the
        // text wraps.
        text.VerticalAlignment = VerticalAlignment.Top;

        return Ui.Named(
            Ui.Surface(
                new DockPanel
                {
                    Children =
                    {
                        Ui.Dock(
                            Ui.Margin(new ToneDot { Tone = notice.Tone, VerticalAlignment = VerticalAlignment.Top }, 0, 5, 12, 0),
                            Dock.Left),
                        Ui.Margin(
                            Ui.Dock(
                                new IconButton { Symbol = "xmark", Help = "Закрыть сообщение", Command = new Command(onClose), VerticalAlignment = VerticalAlignment.Top },
                                Dock.Right),
                            12, 0, 0, 0),
                        text,
                    },
                },
                12,
                "Surface",
                "Hairline",
                new Thickness(16, 8, 8, 8)),
            notice.Title);
    }

    /// <summary>Non-blocking edit help shown inline in a control's column; failure notes use the danger colour.</summary>
    public static Control InlineNote(string text, KitTone tone = KitTone.Neutral)
    {
        // Only the Danger tone changes the text colour; other non-neutral tones keep the secondary
        // colour and show the tone through the dot.
        var note = Ui.Text(text, "caption", tone == KitTone.Danger ? "DangerText" : "TextSecondary", wrap: true, selectable: true);
        // Neutral notes are bare text with no dot or DockPanel around them.
        if (tone == KitTone.Neutral)
        {
            return note;
        }

        var row = Ui.Margin(new ToneDot { Tone = tone, VerticalAlignment = VerticalAlignment.Top }, 0, 5, 8, 0);
        return new DockPanel { Children = { Ui.Dock(row, Dock.Left), note } };
    }

    /// <summary>An instructional block (the information the native <c>Callout</c> carried) for guidance that must explain itself beside a flow.</summary>
    public static Border Callout(string text, KitTone tone = KitTone.Neutral, string? title = null, Control? footer = null)
    {
        var stack = Ui.Stack(8);
        if (title != null)
        {
            // A neutral title gets no tone dot, so the title starts flush with the text.
            stack.Children.Add(Ui.Line(8, tone == KitTone.Neutral ? null : new ToneDot { Tone = tone }, Ui.Text(title, "labelStrong", "Text")));
        }

        stack.Children.Add(Ui.Text(text, "caption", "TextSecondary", wrap: true));
        if (footer != null)
        {
            stack.Children.Add(footer);
        }

        return Ui.Surface(stack, 10, "Surface", "Hairline", new Thickness(12));
    }

    /// <summary>The compact accent link used by inline guidance ("Открыть …" / "Проверить снова"); the WinUI subdued hyperlink colour.</summary>
    public static Button LinkButton(string title, Action action, string? symbol = null) => Ui.Named(
        new Button
        {
            Classes = { "link" },
            FontSize = 12,
            Command = new Command(action),
            Content = symbol == null ? title : Ui.Line(4, new TextBlock { Text = title }, Ui.Icon(symbol, 12, "AccentText", 1.4)),
        },
        title);

    /// <summary>Sensitive or structured facts shown as selectable label/value rows (fingerprint, conflict impact).</summary>
    public static RowGroup FactList(IEnumerable<(string Title, string Value)> rows, double labelWidth = 150)
    {
        var group = new RowGroup();
        foreach (var (label, value) in rows)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions($"{labelWidth},{12},*"),
                Margin = new Thickness(16, 10),
            };
            grid.Children.Add(Ui.Text(label, "label", "TextSecondary"));
            // The value sits in column 2 and stays selectable, so facts such as a fingerprint can
            // be copied.
            grid.Children.Add(Ui.Column(Ui.Text(value, "label", "Text", wrap: true, selectable: true), 2));

            // The accessible name joins label and value, e.g. "Отпечаток: AB12".
            group.Items.Add(Ui.Named(grid, label + ": " + value));
        }

        return group;
    }

    /// <summary>A small section heading with an optional count badge (<c>"Всего: {count}"</c>) and trailing control; the grouped-section header.</summary>
    public static Grid GroupHeader(string title, int? count = null, Control? trailing = null)
    {
        Control? badge = null;
        // A count of zero still shows a badge; only a null count leaves it out.
        if (count is { } total)
        {
            // Invariant culture keeps the digits free of culture-specific formatting.
            var label = new TextBlock { Classes = { "micro" }, Text = total.ToString(CultureInfo.InvariantCulture), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            badge = Ui.Named(
                Ui.Res(
                    new Border { CornerRadius = new CornerRadius(9), MinWidth = 20, MinHeight = 18, Padding = new Thickness(6, 0), Child = Ui.Res(label, TextBlock.ForegroundProperty, "TextSecondary") },
                    Border.BackgroundProperty,
                    "Selected"),
                $"Всего: {total}");
        }

        return Ui.Sides(Ui.Line(8, Ui.GroupLabel(title), badge), trailing, 12);
    }

    /// <summary>Explanatory text shown between a list and its actions; WinUI renders it as label-styled description.</summary>
    public static TextBlock ListHint(string text) => Ui.Margin(Ui.Text(text, "label", "TextSecondary", wrap: true), 0, 8);

    /// <summary>A contextual recoverable failure with a retry affordance.</summary>
    public static Border InlineFailure(string message, Action retry) => Ui.Card(
        Ui.Sides(
            Ui.Line(12, Ui.Icon("exclamationmark.triangle", 16, "Warning", 1.2), Ui.Text(message, "label", "Text", wrap: true)),
            Ui.Button("Повторить", "secondary", retry),
            12),
        12);

    /// <summary>A contextual recoverable failure whose retry runs asynchronously in the background.</summary>
    public static Border InlineFailure(string message, Func<Task> retry) => InlineFailure(message, () => Detached.Run(retry));

    /// <summary>The processing placeholder of the infrastructure areas, with the brand loader as its indicator.</summary>
    public static StackPanel InlineLoading(string? text = null)
    {
        // Without text, only the loader is shown, centred.
        var line = Ui.Line(
            12,
            new BrandLoader(),
            text == null ? null : Ui.Text(text, "label", "TextSecondary"));
        // Centred with 16 points above and below, so the placeholder keeps a steady height in the
        // list.
        line.HorizontalAlignment = HorizontalAlignment.Center;
        line.Margin = new Thickness(0, 16);
        return line;
    }

    /// <summary>A toolbar row that lays out its children leading to trailing with the last one stretching (a search field owns the remainder),
    /// the search-and-add composition of the infrastructure pages.</summary>
    public static Grid TabToolbar(params Control[] items)
    {
        var grid = new Grid { Margin = new Thickness(32, 0, 32, 16) };
        for (var i = 0; i < items.Length; i++)
        {
            // The last item gets a star column and takes the remaining width; all earlier items
            // size to their content. With a single item, that item stretches.
            var last = i == items.Length - 1;
            grid.ColumnDefinitions.Add(new ColumnDefinition(last ? GridLength.Star : GridLength.Auto));
            var cell = Ui.Column(items[i], i);
            cell.VerticalAlignment = VerticalAlignment.Center;
            if (i > 0)
            {
                // The 12-point gap goes only between items, never before the first.
                cell.Margin = new Thickness(12, 0, 0, 0);
            }

            grid.Children.Add(cell);
        }

        return grid;
    }

    /// <summary>Places the context's current notice above the content; a success notice clears itself after <see cref="NoticeLifetime"/>
    /// unless another notice has replaced it in the meantime.</summary>
    public static DockPanel NoticeHost(CustomizationContext context, Control content)
    {
        // The key is the current notice's Id, or null when there is none, so a new notice gets its
        // own banner and its own timer.
        var banner = Region.Keyed<Guid?>(
            context,
            () => context.Notice?.Id,
            _ =>
            {
                var notice = context.Notice;
                if (notice == null)
                {
                    // No notice means no banner, so the content moves up to the top of the dock.
                    return null;
                }

                if (notice.Tone == KitTone.Success)
                {
                    // Only success notices schedule a timer; every other tone stays until the
                    // close control sets the notice to null.
                    DispatcherTimer.RunOnce(
                        () =>
                        {
                            // Compare against the captured notice's Id so a timer from an earlier
                            // success never clears a notice that replaced it within the six
                            // seconds.
                            if (context.Notice?.Id == notice.Id)
                            {
                                context.Notice = null;
                            }
                        },
                        NoticeLifetime);
                }

                // Closing clears the notice whatever its tone.
                return Ui.Margin(NoticeBanner(notice, () => context.Notice = null), 32, 0, 32, 12);
            });

        return new DockPanel { Children = { Ui.Dock(banner, Dock.Top), content } };
    }
}

/// <summary>
/// A collapsible "how it works" block shared by the areas and the authentication factors: a disclosure header toggles a
/// subdued caption body with numbered steps and an optional learn-more link. Reused anywhere instructions must stand
/// beside a form without dominating it; the expansion resets each time the sheet is shown because the sheets are re-created.
/// </summary>
internal sealed class HelpDisclosure : StackPanel
{
    private readonly Icon chevron;
    private readonly Border body;
    private readonly Button header;
    private bool expanded;

    public HelpDisclosure(string title, IReadOnlyList<string> steps, string? linkTitle = null, Uri? linkUrl = null, Action<Uri>? onOpenLink = null)
    {
        Spacing = 8;
        this.chevron = Ui.Icon("chevron.down", 11, "AccentText", 1.4);
        this.header = new Button
        {
            Classes = { "link" },
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Ui.Line(4, Ui.Icon("questionmark.circle", 13, "AccentText", 1.4), new TextBlock { Text = title }, this.chevron),
            Command = new Command(() => this.IsExpanded = !this.IsExpanded),
        };

        var content = Ui.Stack(8);
        // The link row appears only when both a title and a URL are given. Without onOpenLink,
        // clicking it does nothing.
        if (linkTitle != null && linkUrl != null)
        {
            content.Children.Add(Ui.Line(
                4,
                Ui.Text("Откройте", "caption", "TextSecondary"),
                Parts.LinkButton(linkTitle, () => onOpenLink?.Invoke(linkUrl), "arrow.up.right")));
        }

        for (var i = 0; i < steps.Count; i++)
        {
            // Steps are numbered from 1. The fixed 16-point right-aligned width keeps the step
            // text aligned from "1." through "9.".
            var index = Ui.Text($"{i + 1}.", "caption", "TextTertiary");
            index.Width = 16;
            index.TextAlignment = TextAlignment.Right;
            index.Margin = new Thickness(0, 0, 8, 0);

            content.Children.Add(new DockPanel
            {
                Children =
                {
                    Ui.Dock(index, Dock.Left),
                    Ui.Text(steps[i], "caption", "TextSecondary", wrap: true),
                },
            });
        }

        this.body = Ui.Surface(content, 10, "Surface", "Hairline", new Thickness(12));
        this.Children.Add(this.header);
        this.Children.Add(this.body);
        // Applying once here hides the body and sets the collapsed chevron and help text, so the
        // block always starts collapsed.
        this.Apply();
    }

    /// <summary>Whether the steps body is visible; the header's help text announces the state for assistive technology.</summary>
    public bool IsExpanded
    {
        get => this.expanded;
        set
        {
            this.expanded = value;
            this.Apply();
        }
    }

    private void Apply()
    {
        // Visibility, chevron and announced state are set together, so they cannot disagree.
        this.body.IsVisible = this.IsExpanded;
        Symbol.SetName(this.chevron, this.IsExpanded ? "chevron.up" : "chevron.down");
        AutomationProperties.SetHelpText(this.header, this.IsExpanded ? "раскрыто" : "свёрнуто");
    }
}

/// <summary>
/// The decentralized result sheets for authoring work (save, delete, discard), shared by every area. Each observes a small
/// state record so a busy or failed confirmation updates in place and the sheet is never swapped out from under the
/// buttons the user is about to press; the conflict sheets live with their areas because they translate server results.
/// </summary>
internal static class Sheets
{
    /// <summary>The mutable confirmation a sheet reflects.</summary>
    public sealed record ConfirmState(string? Message, string ConfirmTitle, bool IsBusy = false, string? Error = null);

    /// <summary>
    /// A confirmation over a state the owner keeps in sync (the editor's busy and error indicators). Without a source the
    /// sheet is built fixed, which covers owners whose result arrives only on dismissal (the import result sheets).
    /// </summary>
    public static SheetScaffold Confirm(
        string title,
        string? message,
        string confirmTitle,
        Action onConfirm,
        Action onCancel,
        Control? details = null) => Confirm(title, null, () => new ConfirmState(message, confirmTitle), onConfirm, onCancel, details);

    /// <summary>
    /// A confirmation reflecting <paramref name="state"/>, a snapshot of <paramref name="source"/> re-read after each of its
    /// notifications. The busy state disables both buttons (retry is blocked while the action is in progress), the failure is
    /// shown inline in danger colour, and leaving the message empty removes the paragraph instead of stranding the buttons
    /// against the title.
    /// </summary>
    public static SheetScaffold Confirm(
        string title,
        INotifyPropertyChanged? source,
        Func<ConfirmState> state,
        Action onConfirm,
        Action onCancel,
        Control? details = null)
    {
        var message = Ui.Text(null, "label", "Text", wrap: true);
        var error = new Decorator();
        var cancel = Ui.Button("Отмена", "secondary", onCancel);
        // The confirm caption starts empty and is filled from ConfirmTitle by Apply.
        var confirm = Ui.Button(string.Empty, "primary", onConfirm);
        confirm.IsDefault = true;

        var sheet = new SheetScaffold
        {
            Title = title,
            Width = 460,
            CloseCommand = new Command(onCancel),
            Content = Ui.Stack(12, message, details, error),
        };
        sheet.Footer.Add(cancel);
        sheet.Footer.Add(confirm);

        // With no source, the state is read once and the sheet never changes after that.
        if (source == null)
        {
            Apply(sheet);
        }
        else
        {
            Reactive.Watch(sheet, source, Apply);
        }

        return sheet;

        void Apply(SheetScaffold _)
        {
            var current = state();
            message.Text = current.Message;
            // Only a null message hides the paragraph; any non-null text, even an empty one, keeps
            // it in the stack.
            message.IsVisible = current.Message != null;
            confirm.Content = current.ConfirmTitle;
            // While busy, both buttons are disabled, so neither a second confirm nor a cancel can
            // run until the state clears.
            cancel.IsEnabled = !current.IsBusy;
            confirm.IsEnabled = !current.IsBusy;
            if (current.Error == null)
            {
                error.Child = null;
            }
            else if (error.Child?.Tag as string != current.Error)
            {
                var note = Parts.InlineNote(current.Error, KitTone.Danger);
                note.Tag = current.Error;
                error.Child = note;
            }

            // The error decorator is hidden whenever there is no error, so it leaves no gap in the
            // stack.
            error.IsVisible = current.Error != null;
        }
    }

    /// <summary>The unsaved-changes prompt, repeated plainly so the point is not lost in the sheet weight.</summary>
    public static SheetScaffold UnsavedChanges(string message, Action onSave, Action onDiscard, Action onStay, INotifyPropertyChanged? source = null, Func<bool>? isSaving = null, Func<bool>? canSave = null)
    {
        var stay = Ui.Button("Остаться", "secondary", onStay);
        var discard = Ui.Button("Продолжить без сохранения", "secondary", onDiscard);
        var save = Ui.Button("Сохранить и продолжить", "primary", onSave);
        save.IsDefault = true;

        var sheet = new SheetScaffold
        {
            Title = "Изменения не сохранены",
            Width = 640,
            CloseCommand = new Command(onStay),
            Content = Ui.Text(message, "label", "Text", wrap: true),
        };
        sheet.Footer.Add(stay);
        sheet.Footer.Add(discard);
        sheet.Footer.Add(save);

        // The busy state freezes every choice (a catalog save must not lose its outcome to a clipped dismissal) and the save
        // also waits for a valid draft; without a source the fixed sheet stays available.
        void Apply(SheetScaffold _)
        {
            // If no isSaving delegate is given, the sheet is never busy.
            var busy = isSaving?.Invoke() == true;
            stay.IsEnabled = !busy;
            discard.IsEnabled = !busy;
            // If no canSave delegate is given, save stays enabled; otherwise it also needs a valid
            // draft.
            save.IsEnabled = !busy && (canSave?.Invoke() ?? true);
        }

        if (source == null)
        {
            Apply(sheet);
        }
        else
        {
            Reactive.Watch(sheet, source, Apply);
        }

        return sheet;
    }
}
