/*
 * Shows one week of events from a connected calendar, lets the user select events to schedule as
 * recording entries, and provides a sidebar inspector for the active event with a form to attach a
 * meeting link. The constructor builds the long-lived controls once and binds their actions to
 * MeetingCalendarModel methods. Render reads the model's phases on every call and picks a loading,
 * error, empty or full layout. RenderControls, RenderWeek and RenderSidebar refill the same panel
 * instances in place. CalendarGeometry converts a layout segment's minutes into a tile rectangle,
 * using the hour height as the scale.
 */
namespace Zenvivia.UI.Transcriber;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

/// <summary>Загрузка расписания уже в плановые записи.</summary>
internal sealed class CalendarPage : ModelView
{
    /// <summary>
    /// Holds all calendar state. The page reads it on each Render and hands every user action to
    /// it, keeping no copy of events or selections itself.
    /// </summary>
    readonly MeetingCalendarModel calendar;
    readonly Button create;
    readonly Button refresh;
    /// <summary>
    /// Holds exactly one child. Render replaces that child only when the chosen content object
    /// changes.
    /// </summary>
    readonly Panel body = new();
    readonly LoadingState loading = new();
    readonly MenuPicker integration = new("Календарная интеграция", "Выберите подключение") { Width = 224 };
    readonly MenuPicker calendars = new("Календарь", "Выберите") { Width = 224 };
    readonly IconButton previous;
    readonly IconButton next;
    readonly TextBlock weekTitle = Ui.Text("", "labelStrong", "Text");
    readonly DockPanel week = new();
    readonly Panel grid = new();
    /// <summary>
    /// A single input instance that AddLinkForm reparents into each new inspector card, so the
    /// control persists while the cards around it are rebuilt.
    /// </summary>
    readonly TextInput link = new() { PlaceholderText = "Ссылка Телемоста" };
    readonly StackPanel side = new() { Spacing = 16, Margin = new Thickness(16, 0, 16, 16) };
    readonly StackPanel footer = new() { Spacing = 8, Margin = new Thickness(16) };
    readonly Border footerRule = Ui.Hairline();
    readonly DockPanel layout = new();

    /// <summary>
    /// Purely local view state. The model does not store it, and it survives re-renders because
    /// RenderSidebar reads it to rotate the chevron and show the help text.
    /// </summary>
    bool showsHelp;

    public CalendarPage(TranscriberModel model, MeetingCalendarModel calendar) : base(model)
    {
        this.calendar = calendar;
        create = Ui.Button("Создать встречу", "secondary", calendar.OpenEventForm);
        refresh = Ui.Button("Обновить", "secondary", calendar.RefreshAsync);
        previous = Ui.IconButton("chevron.left", "Предыдущая неделя", () => calendar.MoveWeekAsync(-1));
        next = Ui.IconButton("chevron.right", "Следующая неделя", () => calendar.MoveWeekAsync(1));
        // A cleared selection reaches the model as an empty string, not null.
        integration.Chosen = id => calendar.SelectIntegrationAsync(id ?? "");
        calendars.Chosen = id => calendar.SelectCalendarAsync(id ?? "");
        link.PropertyChanged += (_, change) =>
        {
            // Mirrors every edit into the model. AddLinkForm writes back only when the values
            // differ, so this handler and that assignment do not keep re-setting each other.
            if (change.Property == TextBox.TextProperty) calendar.LinkUrl = link.Text ?? "";
        };

        var controls = Ui.Dock(new Panel(), Ui.Row(8, integration, calendars), Ui.Row(4, previous, weekTitle, next));
        DockPanel.SetDock(controls, Dock.Top);
        var main = new DockPanel { Margin = new Thickness(32, 0, 24, 24) };
        main.Children.Add(controls);
        main.Children.Add(new Border { Margin = new Thickness(0, 12, 0, 0), Child = week });

        // A DockPanel docks children in the order they are added. Because the footer is added
        // before the rule, the footer sits lowest and the rule sits above it, while the
        // ScrollViewer added last fills the remaining height.
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(footerRule, Dock.Bottom);
        var sidePanel = new DockPanel { Width = 292 };
        sidePanel.Children.Add(footer);
        sidePanel.Children.Add(footerRule);
        sidePanel.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = side });
        var sideBorder = Ui.Hairline(true);
        DockPanel.SetDock(sidePanel, Dock.Right);
        DockPanel.SetDock(sideBorder, Dock.Right);
        // The side panel and its border are docked right first, so main, added last, takes the
        // remaining width.
        layout.Children.AddRange([sidePanel, sideBorder, main]);

        Content = new SectionPage
        {
            Title = "Встречи из календаря",
            Subtitle = "Используются ваши подключения с главного экрана.",
            Actions = { create, refresh },
            BackCommand = new Command(() =>
            {
                // Leaving the page is ignored while the model is busy, so an operation in flight
                // is not abandoned by navigating away.
                if (!calendar.IsBusy) Model.ShowList();
            }),
            Content = body
        };
    }

    /// <summary>
    /// Activation starts when the page appears. The returned task is not awaited here.
    /// </summary>
    protected override void OnShown() => calendar.ActivateAsync();

    Button Retry(Func<System.Threading.Tasks.Task> action) => Ui.Button("Повторить", "secondary", action);

    protected override void Render()
    {
        var isFree = !calendar.IsBusy;
        create.IsVisible = calendar.CanCreateEvents;
        create.IsEnabled = refresh.IsEnabled = isFree;

        Control content;
        // The full-screen loading and error states apply only while no connections exist yet. A
        // reload that already has connections keeps the layout and its pickers.
        if (calendar.ConnectionsPhase.IsLoading && calendar.Connections.Count == 0) content = loading;
        else if (calendar.ConnectionsPhase.Failure is { } failure && calendar.Connections.Count == 0)
            content = new ErrorState { Message = failure, RetryCommand = new Command(() => calendar.LoadConnectionsAsync()) };
        else if (calendar.Connections.Count == 0)
            content = new EmptyState
            {
                Symbol = "calendar",
                Title = "Нет подключённых календарей",
                Message = "Подключите Google Workspace или Яндекс 360 в разделе «Интеграции».",
                ActionTitle = "Управлять интеграциями",
                Command = new Command(() => Model.OnOpenIntegrations?.Invoke())
            };
        else
        {
            RenderControls(isFree);
            RenderWeek();
            RenderSidebar(isFree);
            content = layout;
        }
        // Skips re-adding when the same content is already the only child. This avoids detaching
        // and reattaching the whole layout tree on every render.
        if (body.Children.Count != 1 || !ReferenceEquals(body.Children[0], content))
        {
            body.Children.Clear();
            body.Children.Add(content);
        }
    }

    void RenderControls(bool isFree)
    {
        integration.Show(new List<PickerOption>(calendar.UsableConnections.Select(
            connection => new PickerOption(connection.Id, connection.Name))), calendar.IntegrationId ?? "");
        integration.IsEnabled = isFree;
        // The calendar picker stays hidden until an integration is chosen. It is enabled only
        // after the calendar list has finished loading, and its placeholder reflects whether
        // loading is still in progress.
        calendars.IsVisible = calendar.IntegrationId is not null;
        calendars.Show(new List<PickerOption>(calendar.Calendars.Select(option => new PickerOption(option.Id, option.Name))),
            calendar.CalendarId ?? "", calendar.CalendarsPhase.IsLoading ? "Загружаем календари…" : "Выберите календарь");
        calendars.IsEnabled = isFree && calendar.CalendarsPhase.IsLoaded;
        // Week navigation and its title appear only once a specific calendar is selected.
        previous.IsVisible = next.IsVisible = weekTitle.IsVisible = calendar.CalendarId is not null;
        previous.IsEnabled = next.IsEnabled = isFree;
        weekTitle.Text = calendar.WeekTitle;
    }

    void RenderWeek()
    {
        var children = week.Children;
        children.Clear();
        // A calendar-list failure is added as a notice above the other content instead of
        // replacing it.
        if (calendar.CalendarsPhase.Failure is { } calendarsFailure)
            children.Add(Ui.InlineNotice(calendarsFailure, MeetingTone.Warning, Retry(calendar.LoadCalendarsAsync)));
        if (calendar.CalendarId is null)
            children.Add(new EmptyState
            {
                Symbol = "calendar",
                MinHeight = 320,
                Title = calendar.IntegrationId is null ? "Выберите подключение" : "Выберите календарь",
                Message = "Выбранные события станут отдельными записями."
            });
        else if (calendar.EventsPhase.Failure is { } eventsFailure)
            children.Add(new ErrorState
            {
                Message = eventsFailure,
                MinHeight = 320,
                RetryCommand = new Command(() => calendar.LoadEventsAsync())
            });
        else if (calendar.EventsPhase.IsLoading && calendar.Events.Count == 0)
            children.Add(new LoadingState { MinHeight = 320 });
        else
        {
            // The "no events" label appears only after a completed load. During a reload the
            // previous grid stays visible without this label.
            if (calendar.EventsPhase.IsLoaded && calendar.Events.Count == 0)
                children.Add(Ui.Text("За этот период событий нет.", "label", "TextSecondary"));
            grid.Children.Clear();
            // A new grid is built from the model on every render instead of being updated in
            // place.
            grid.Children.Add(new CalendarWeekGrid(calendar));
            children.Add(grid);
        }

        // Every child except the last is docked to the top with a 12-pixel gap, and the last child
        // fills the remaining space. For example, with a notice, the empty-week label and the
        // grid, the first two stack on top and the grid fills the rest.
        for (var index = 0; index < children.Count - 1; index++)
        {
            DockPanel.SetDock(children[index], Dock.Top);
            children[index].Margin = new Thickness(0, 0, 0, 12);
        }
    }

    static TextBlock Caption(string text, string color = "TextSecondary") => Ui.Text(text, "caption", color, true);

    void RenderSidebar(bool isFree)
    {
        var children = side.Children;
        children.Clear();
        var help = new StackPanel { Spacing = 8 };
        // While the model is busy, the integrations link is replaced by a caption explaining when
        // it becomes available.
        if (isFree)
        {
            var integrations = Ui.Button("Управлять интеграциями", "link",
                () => Model.OnOpenIntegrations?.Invoke());
            integrations.HorizontalAlignment = HorizontalAlignment.Left;
            help.Children.Add(integrations);
        }
        else
            help.Children.Add(Caption("Управлять интеграциями можно после обработки выбранных встреч."));
        var chevron = Ui.Icon("chevron.right", 9, "TextSecondary", 1.8);
        chevron.RenderTransform = new RotateTransform(showsHelp ? 90 : 0);
        var toggle = Ui.Button(Ui.Row(6, Ui.Text("Как работает запись по календарю", "label", "Text"), chevron),
            "trPlain", () =>
            {
                showsHelp = !showsHelp;
                Render();
            });
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        help.Children.Add(toggle);
        if (showsHelp)
            help.Children.Add(Caption(
                "Выбранные события станут отдельными записями. Ссылка Телемоста берётся из места проведения или описания события. " +
                "Переносы и отмены после планирования не изменяют запись автоматически."));
        // Connection notes from the model are always appended after the help toggle, whether or
        // not the help text is expanded.
        help.Children.AddRange(calendar.ConnectionNotes.Select(note => Caption(note)));
        children.Add(help);

        if (calendar.ActiveEvent is { } item)
            children.Add(Inspector(item, isFree));
        if (calendar.Feedback.Count > 0)
        {
            var feedback = new StackPanel { Spacing = 8 };
            feedback.Children.AddRange(calendar.Feedback.Select(message => Caption(message, "Text")));
            children.Add(Ui.Card(feedback));
        }

        // The footer and its rule are hidden until a calendar is chosen.
        footer.IsVisible = footerRule.IsVisible = calendar.CalendarId is not null;
        footer.Children.Clear();
        // The button is enabled by RecordIds, but the caption above counts AvailableSelected. The
        // two collections are read separately from the model.
        var record = Ui.Button(Ui.Busy(calendar.RecordTitle, calendar.IsRecording), "primary",
            () => calendar.RecordAsync(), isEnabled: calendar.RecordIds.Count > 0 && isFree);
        record.HorizontalAlignment = HorizontalAlignment.Stretch;
        footer.Children.AddRange([Caption($"Выбрано встреч: {calendar.AvailableSelected.Count}"), record]);
    }

    Control Inspector(CalendarEvent item, bool isFree)
    {
        var stack = new StackPanel { Spacing = 8 };
        // An event without a start time shows a fixed text in place of its date.
        var date = item.Start is { } value ? calendar.Format.WeekdayDayMonth(value) : "Дата не указана";
        stack.Children.AddRange([
            Ui.Text(item.Title, "labelStrong", "TextStrong", true),
            Caption(date + " · " + CalendarLayout.EventTime(item, calendar.Format)),
            Caption(calendar.IsHandled(item.Id) ? "Заявка обработана"
                : calendar.AvailabilityReason(item) ?? "Ссылка Телемоста найдена в событии", "Text")]);
        // The link is made clickable only if it passes the Telemost check and also parses as an
        // absolute URI. Otherwise it is not shown at all.
        if (item.TelemostUrl is { } meetingLink && MeetingRules.IsTelemostUrl(meetingLink) && Uri.TryCreate(meetingLink, UriKind.Absolute, out var address))
        {
            var open = Ui.Button(Ui.Text(meetingLink, "caption", "AccentText"), "trPlain",
                () => Model.Environment.OpenLink?.Invoke(address), help: meetingLink);
            open.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(open);
        }
        if (MeetingCalendarModel.CanAddLink(item)) AddLinkForm(stack, item, isFree);
        return Ui.With(Ui.Card(stack), name: "Выбранная встреча");
    }

    void AddLinkForm(StackPanel column, CalendarEvent item, bool isFree)
    {
        // Assigning Text raises PropertyChanged, which writes LinkUrl back to the model. The
        // comparison keeps that assignment from happening on every render.
        if (link.Text != calendar.LinkUrl) link.Text = calendar.LinkUrl;
        link.IsEnabled = isFree;
        Ui.With(link, name: $"Ссылка Телемоста для {item.Title}");
        // An Avalonia control can have only one parent, so the input must be removed from the
        // previous card before it is added to this one.
        if (link.Parent is Panel previous) previous.Children.Remove(link);
        column.Children.Add(link);
        var add = Ui.Button(Ui.Busy("Добавить ссылку в событие", calendar.IsLinkBusy), "secondary", calendar.AddLinkAsync,
            isEnabled: calendar.LinkUrl.Trim(' ', '\t').Length > 0 && isFree);
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        column.Children.Add(add);
        if (calendar.TelemostConnection is not null)
        {
            // The option to create a link is offered only when a Telemost connection exists.
            var create = Ui.Button("Создать ссылку Телемоста", "secondary", calendar.CreateLinkAsync, isEnabled: isFree);
            create.HorizontalAlignment = HorizontalAlignment.Stretch;
            column.Children.Add(create);
        }
        column.Children.Add(Caption("Ссылка сохранится в описании события. Приглашения участникам не отправляются."));
        if (calendar.LinkError is { } error) column.Children.Add(Caption(error, "DangerText"));
        // The already-created link is shown as selectable text so the user can copy it and retry
        // adding it to this event.
        if (calendar.LinkRecovery is { } saved)
            column.Children.Add(new SelectableTextBlock
            {
                Text = $"Ссылка уже создана: {saved}. Повторите добавление для этого события.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.ForegroundProperty] = Ui.Res("TextSecondary")
            });
    }
}

internal static class CalendarGeometry
{
    public const double HoursWidth = 52;

    /// <summary>
    /// Splits the lane evenly among the overlapping columns and insets the tile by 3 pixels on the
    /// left and 2 pixels on top. For example, with laneWidth 200, Columns 2, Column 1, StartMinute
    /// 570 and firstHour 8, width is 100, x is 103, y is 1.5 × HourHeight + 2, and the tile width
    /// is 95.
    /// </summary>
    public static Rect Tile(CalendarSegment segment, double laneWidth, int firstHour)
    {
        var width = laneWidth / segment.Columns;
        return new Rect(segment.Column * width + 3,
            (segment.StartMinute / 60.0 - firstHour) * CalendarLayout.HourHeight + 2,
            Math.Max(0, width - 5), TileHeight(segment));
    }

    /// <summary>
    /// Converts the duration from minutes into pixels and subtracts 4 pixels of spacing, with a
    /// floor of zero. For example, a 30-minute segment gets 0.5 × HourHeight − 4.
    /// </summary>
    public static double TileHeight(CalendarSegment segment) =>
        Math.Max(0, (segment.EndMinute - segment.StartMinute) / 60.0 * CalendarLayout.HourHeight - 4);

    /// <summary>
    /// Divides the height left after chrome and two small lines by the title line height, then
    /// clamps the result. Side-by-side tiles get exactly one title line, and single-column tiles
    /// get one or two. For example, height 80, chrome 10, smallLine 14 and titleLine 16 give 2.6,
    /// truncated to 2.
    /// </summary>
    public static int TitleLines(CalendarSegment segment, double smallLine, double titleLine, double chrome) =>
        Math.Clamp((int)((TileHeight(segment) - chrome - smallLine * 2) / titleLine), 1, segment.Columns > 1 ? 1 : 2);
}
