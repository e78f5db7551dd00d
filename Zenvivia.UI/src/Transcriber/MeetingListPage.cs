/*
 * Builds the transcriber's meeting list screen. It has a header with the requests, calendar and
 * create buttons, a filter bar, and a body that switches between a loading indicator, an error
 * state and a scrolling feed. The constructor creates the persistent controls once. Each Render
 * call reads the TranscriberModel and rebuilds the feed's children, so the page keeps only two
 * disclosure flags and the window it listens on. Search text goes to Model.Query through a
 * property handler. OnShown and OnHidden must pair up so that the Ctrl+N handler sits on the
 * top-level window only while the page is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using Shared = Zenvivia.Core.Transcriber.MeetingRules;

namespace Zenvivia.UI.Transcriber;

/// <summary>Список встреч: поиск, условия, лента по дням и служебные секции.</summary>
internal sealed class MeetingListPage : ModelView
{
    private readonly SearchField search;
    private readonly Button requests;
    private readonly Button statusFilter;
    private readonly Button participantFilter;
    private readonly IconButton reset;
    private readonly StatusFilterList statusList;
    private readonly ParticipantFilterList participantList;
    /// <summary>
    /// Holds exactly one child at a time, the control chosen by Render; it is replaced only when
    /// that choice changes.
    /// </summary>
    private readonly Panel body = new();
    /// <summary>
    /// Cleared and refilled on every RenderFeed call; the scroll viewer wrapping it is created once
    /// and reused.
    /// </summary>
    private readonly StackPanel feed = new() { Spacing = 24 };
    private readonly SectionScroll scroll;
    private readonly LoadingState loading = new();
    /// <summary>
    /// Kept from OnShown so OnHidden removes the handler from the same TopLevel it was added to.
    /// </summary>
    private TopLevel? window;
    /// <summary>
    /// Expanded state of the series and staff disclosures lives only here, not in the model, so it
    /// resets whenever a new page instance is built.
    /// </summary>
    private bool showsSeries;
    private bool showsStaff;

    public MeetingListPage(TranscriberModel model) : base(model)
    {
        search = new SearchField { PlaceholderText = "Поиск в транскрибаторе", Width = 320 };
        statusList = new StatusFilterList(model);
        participantList = new ParticipantFilterList(model);
        requests = Ui.Button("Запросы", "secondary", () => Model.Sheet = new TranscriberSheet.Requests());
        statusFilter = Ui.FilterButton("Статус встреч", statusList);
        participantFilter = Ui.FilterButton("Участники встреч", participantList);
        reset = Ui.IconButton("xmark", "Сбросить фильтры", Model.ResetConditions);
        // The initial text is assigned before the handler below is attached, so it does not echo
        // back into Model.Query.
        search.Text = model.Query;
        search.PropertyChanged += (_, change) =>
        {
            // A null text is stored as an empty string, so this path never writes null into the
            // query.
            if (change.Property == TextBox.TextProperty) Model.Query = search.Text ?? "";
        };
        scroll = new SectionScroll { Content = feed };
        var create = Ui.Button(Ui.Row(6, Ui.Icon("plus", 14, "ActionInk", 1.8),
                                      new TextBlock { Text = "Новая встреча", VerticalAlignment = VerticalAlignment.Center }),
                               "primary", Model.OpenCreate, true, "Новая встреча (Ctrl+N)");
        var filterBar = Ui.Row(8, search, statusFilter, participantFilter, reset);
        filterBar.Margin = new Thickness(32, 0, 32, 16);
        // The filter bar docks to the top; body is added last and, as the DockPanel's last child,
        // takes the remaining space.
        DockPanel.SetDock(filterBar, Dock.Top);
        var page = new SectionPage { Title = "Транскрибатор" };
        page.Actions.Add(requests);
        page.Actions.Add(Ui.Button("Встречи из календаря", "secondary", Model.OpenCalendar));
        page.Actions.Add(create);
        var container = new DockPanel();
        container.Children.Add(filterBar);
        container.Children.Add(body);
        page.Content = container;
        Content = page;
    }

    /// <summary>Ctrl+N — только пока страница на экране: вкладки Транскрибатора переключают видимость, не убирая страницу. При открытом листе — только он.</summary>
    protected override void OnShown()
    {
        // The handler goes on the top-level window rather than the page, so Ctrl+N works wherever
        // focus is inside the window; with handledEventsToo false, key presses another element
        // already handled never arrive.
        window = TopLevel.GetTopLevel(this);
        window?.AddHandler(KeyDownEvent, OnWindowKeyDown, handledEventsToo: false);
    }

    protected override void OnHidden()
    {
        window?.RemoveHandler(KeyDownEvent, OnWindowKeyDown);
        window = null;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+N or Ctrl+Alt+N do not create a
        // meeting.
        if (e.Handled || e.Key != Key.N || e.KeyModifiers != KeyModifiers.Control) return;
        if (!IsEffectivelyVisible || window == null || SheetHost.IsOpenIn(window)) return;
        Model.OpenCreate();
        // Marked handled only after the model call, so the key press is consumed only when a
        // meeting creation was actually started.
        e.Handled = true;
    }

    protected override void Render()
    {
        // Writes back only when the query changed outside the field, which avoids replacing the
        // text the user is typing and re-triggering the change handler.
        if (search.Text != Model.Query) search.Text = Model.Query;
        var pending = Model.PendingAccessRequestCount;
        requests.IsVisible = Model.ShowsRequestsButton;
        // For example, 3 pending requests give "Запросы · 3", and 0 gives plain "Запросы".
        requests.Content = "Запросы" + (pending > 0 ? $" · {pending}" : "");
        Ui.SetFilterTitle(statusFilter, "Статус" + Counted(Model.StatusFilters.Count));
        Ui.SetFilterTitle(participantFilter, "Участники" + Counted(Model.ParticipantFilters.Count));
        reset.IsVisible = Model.HasConditions;
        statusList.Render();
        participantList.Render();
        Control content;
        // The full-page loading and error states appear only when no meetings are loaded yet; if
        // meetings exist, a failure falls through to the feed, where RenderFeed shows it as an
        // inline notice above the list.
        if (Model.Meetings.Count == 0 && (Model.ListPhase.IsLoading || Model.ListPhase.IsIdle))
        {
            content = loading;
        }
        else if (Model.Meetings.Count == 0 && Model.ListPhase.Failure is { } failure)
        {
            content = new ErrorState { Message = failure, RetryCommand = new Command(() => Model.LoadAsync()) };
        }
        else
        {
            RenderFeed();
            content = scroll;
        }
        // The reused loading control and scroll viewer stay attached across renders; a new
        // ErrorState is created each time, so in that state the child is swapped on every call.
        if (body.Children.Count != 1 || body.Children[0] != content)
        {
            body.Children.Clear();
            body.Children.Add(content);
        }
    }

    /// <summary>
    /// Counted(2) returns " · 2", giving a filter title such as "Статус · 2", while 0 leaves the
    /// title bare.
    /// </summary>
    private static string Counted(int count) => count == 0 ? "" : $" · {count}";

    private Button Retry(Func<System.Threading.Tasks.Task> action, string title = "Повторить") => Ui.Button(title, "secondary", action);

    private void RenderFeed()
    {
        // The section order is: load failure notice, incoming access requests, service extras,
        // shared meetings, upcoming meetings (only with no search or filters), meetings outside
        // the calendar, then history or an empty state.
        var children = feed.Children;
        children.Clear();
        var data = Model.Feed;
        if (Model.ListPhase.Failure is { } failure)
            children.Add(Ui.InlineNotice(failure, MeetingTone.Danger, Retry(Model.LoadAsync)));
        foreach (var request in Model.IncomingRequests) children.Add(IncomingRequestRow(request));
        if (Extras() is { } extras) children.Add(extras);
        if (data.SharedWithMe.Count > 0) children.Add(Group("Со мной поделились", data.SharedWithMe));
        if (!Model.HasConditions) children.Add(Upcoming(data));
        if (data.BeyondCalendar.Count > 0) children.Add(Group("За пределами календаря", data.BeyondCalendar));
        if (data.History.Count > 0) children.Add(Days(data.History));
        else if (Model.FilteredMeetings.Count == 0) children.Add(Empty());
    }

    private StackPanel Group(string title, IReadOnlyList<MeetingDay> days) => Ui.Column(12,
        new TextBlock { Classes = { "groupLabel" }, Text = title },
        Days(days));

    private StackPanel Days(IReadOnlyList<MeetingDay> days)
    {
        var stack = new StackPanel { Spacing = 16 };
        foreach (var day in days)
        {
            // The visible label shows day and month, and the full date with year is passed as
            // Ui.With's extra text.
            var label = Ui.Text(Model.Format.DayMonth(day.Date), "labelStrong", "TextStrong");
            label = Ui.With(label, null, null, Model.Format.DayMonthYear(day.Date));
            stack.Children.Add(Ui.Column(8, label, Rows(day.Meetings)));
        }
        return stack;
    }

    private RowGroup Rows(IEnumerable<Meeting> meetings)
    {
        var group = new RowGroup();
        foreach (var meeting in meetings) group.Items.Add(MeetingRow(meeting));
        return group;
    }

    /// <summary>Запланированные записи, повторяющиеся встречи и встречи сотрудников; пустая группа не показывается.</summary>
    private Control? Extras()
    {
        // Returns null when no group has content, and RenderFeed then adds nothing for this slot.
        var scheduled = Model.CancellableScheduled;
        var hasSeries = Model.Series.Count > 0 || Model.SeriesPhase.Failure != null;
        // The staff section is considered only for a master user, and it appears even with no
        // staff meetings if loading them failed.
        var hasStaff = Model.IsMaster && (Model.StaffMeetings.Count > 0 || Model.StaffPhase.Failure != null);
        if (scheduled.Count == 0 && !hasSeries && !hasStaff) return null;
        var group = new RowGroup();
        if (scheduled.Count > 0)
        {
            group.Items.Add(new ListRow
            {
                Title = "Запланированные записи",
                Subtitle = "Отмена записей, к которым бот ещё не подключался",
                Leading = { Ui.With(Ui.Icon("calendar.badge.clock", 17, "TextSecondary", 1.2), null, 32) },
                Trailing = { Ui.Button("Управлять записями", "secondary", () => Model.Sheet = new TranscriberSheet.ManageScheduled()) },
            });
        }
        // A series load failure replaces the whole series disclosure with a retry notice, so no
        // series rows are shown while the failure is set.
        if (Model.SeriesPhase.Failure is { } seriesFailure)
            group.Items.Add(Ui.With(Ui.InlineNotice(seriesFailure, MeetingTone.Danger, Retry(Model.RefreshSeriesAsync)),
                new Thickness(8)));
        else if (Model.Series.Count > 0)
        {
            // The toggle flips the local flag and calls Render directly, because this flag is not
            // model state that could trigger a redraw.
            var section = Ui.Column(0, Ui.Disclosure("Повторяющиеся встречи", Model.Series.Count, showsSeries, () => { showsSeries = !showsSeries; Render(); }));
            if (showsSeries) section.Children.AddRange(Model.Series.Select(SeriesRow));
            group.Items.Add(section);
        }
        if (hasStaff)
        {
            var section = Ui.Column(0, Ui.Disclosure("Встречи сотрудников", Model.StaffMeetings.Count, showsStaff, () => { showsStaff = !showsStaff; Render(); }));
            if (showsStaff)
            {
                // Unlike series, a staff failure is shown inside the expanded section, above
                // whatever staff meetings are already loaded.
                if (Model.StaffPhase.Failure is { } staffFailure)
                    section.Children.Add(Ui.With(Ui.InlineNotice(staffFailure, MeetingTone.Danger, Retry(Model.RefreshStaffMeetingsAsync)), new Thickness(8)));
                section.Children.AddRange(Model.StaffMeetings.Select(StaffMeetingRow));
            }
            group.Items.Add(section);
        }
        return group;
    }

    /// <summary>Предстоящие встречи раскрыты/свёрнуты и с диапазоном дней — подряд и группами.</summary>
    private StackPanel Upcoming(MeetingFeed data)
    {
        var section = new StackPanel { Spacing = 16 };
        if (Model.ShowsUpcoming)
        {
            if (data.UpcomingDays.Count > 0)
                section.Children.Add(Ui.Text("Показаны даты до " + Model.Format.DayMonth(data.UpcomingDays[0].Date), "caption", "TextSecondary"));
            var spans = new StackPanel { Spacing = 12 };
            // UpcomingSpan.Spans groups the days into spans, and each span becomes one row with a
            // date column.
            spans.Children.AddRange(UpcomingSpan.Spans(data.UpcomingDays).Select(UpcomingDayRow));
            section.Children.Add(spans);
        }
        // Кнопка во всю ширину, с пунктирной обводкой.
        var title = Model.ShowsUpcoming ? "Закрыть предстоящие" : "Открыть предстоящие";
        var label = Ui.Text(title, "labelStrong", "Text");
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var control = new Panel
        {
            Height = 44,
            Children =
            {
                new Rectangle
                {
                    // A dashed outline of 5 units drawn and 4 skipped, with the fill and stroke
                    // brushes set through Avalonia's indexer binding syntax.
                    RadiusX = 12, RadiusY = 12,
                    StrokeThickness = 1,
                    StrokeDashArray = new AvaloniaList<double> { 5, 4 },
                    [!Shape.FillProperty] = Ui.Res("Surface"),
                    [!Shape.StrokeProperty] = Ui.Res("HairlineStrong"),
                },
                label,
            },
        };
        // The click only flips Model.ShowsUpcoming; the title and help text reflect the value at
        // the time of this render.
        var toggle = Ui.With(Ui.Button(control, "trPlain", () => Model.ShowsUpcoming = !Model.ShowsUpcoming), null, null, title);
        toggle.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Help text exposes the current expanded or collapsed state to assistive technologies.
        AutomationProperties.SetHelpText(toggle, Model.ShowsUpcoming ? "Развёрнуто" : "Свёрнуто");
        section.Children.Add(toggle);
        return section;
    }

    /// <summary>Колонка даты диапазона и его записи.</summary>
    private Control UpcomingDayRow(UpcomingSpan span)
    {
        var empty = span.Meetings.Count == 0;
        // Indexing Days[0] and Days[^1] requires each span to have at least one day; a span with
        // no meetings is allowed and shows placeholder text.
        var first = span.Days[0];
        var last = span.Days[^1];
        // A one-day span (same Id at both ends) shows a single date; otherwise it shows "last —
        // first", for example "3 марта — 5 марта" when Days runs from 5 down to 3.
        var label = Ui.Text(first.Id == last.Id
                                     ? Model.Format.DayMonth(first.Date)
                                     : Model.Format.DayMonth(last.Date) + " — " + Model.Format.DayMonth(first.Date),
                            "labelStrong", empty ? "TextSecondary" : "TextStrong");
        // A fixed width keeps the date column aligned across all spans.
        label.Width = 190;
        label.VerticalAlignment = VerticalAlignment.Top;
        // A top margin of 12 lines the label up with the first meeting row; the single-line empty
        // text needs none.
        label.Margin = new Thickness(0, empty ? 0 : 12, 16, 0);
        Control rows = empty
            ? Ui.Text("Нет запланированных встреч", "label", "TextTertiary")
            : Rows(span.Meetings);
        return Ui.Dock(rows, label);
    }

    private Control Empty()
    {
        // Without search or filters, an empty list means there are no meetings at all, so a reset
        // button would be pointless; with conditions it offers to reset them.
        if (!Model.HasConditions)
            return new EmptyState
            {
                Symbol = "mic", Title = "Пока нет встреч", MinHeight = 280,
                Message = "После встречи здесь появится готовая расшифровка.",
            };
        var reset = Ui.Button("Сбросить условия", "secondary", Model.ResetConditions);
        reset.HorizontalAlignment = HorizontalAlignment.Center;
        return Ui.With(Ui.Column(0,
                             new EmptyState { Symbol = "magnifyingglass", Title = "Ничего не найдено", Message = "Попробуйте изменить поиск или фильтры.", Height = 190 },
                             reset),
                       new Thickness(0, 0, 0, 32));
    }

    private ListRow MeetingRow(Meeting meeting)
    {
        var permissions = Model.Permissions(meeting);
        // The Telemost check drives both the leading source icon and whether a join button can
        // appear.
        var telemost = Shared.IsTelemostUrl(meeting.TelemostUrl);
        // Only pending join requests count toward the row's "Запросы" button.
        var openRequests = meeting.JoinRequests.Count(request => request.Status == AccessRequestStatus.Pending);
        var recipients = meeting.Recipients.Where(recipient => !recipient.AccessRevoked).ToList();
        // OfType<string> drops null parts, so a meeting with no duration and no error text shows
        // only its time.
        var details = string.Join(" · ", new[] { Model.Format.Time(meeting.ScheduledFor), meeting.DurationLabel, meeting.ErrorText }.OfType<string>());
        var row = new ListRow
        {
            Title = meeting.Title,
            Subtitle = details,
            Leading = { Ui.SourceIcon(telemost) },
            Command = new Command(() => Model.OpenMeeting(meeting.Id)),
        };
        // Passes true as the second argument of OpenMeeting, unlike a plain row click.
        if (openRequests > 0)
            row.Trailing.Add(Ui.Button($"Запросы · {openRequests}", "secondary", () => Model.OpenMeeting(meeting.Id, true)));
        if (meeting.Status == MeetingStatus.RecordingStarted)
        {
            row.Trailing.Add(Ui.Row(6,
                new ToneDot { Tone = KitTone.Danger },
                Ui.Text("Идёт запись", "caption", "TextSecondary")));
            // The join button needs a Telemost URL that parses as absolute after trimming; if
            // OpenLink is null, the click does nothing.
            if (telemost && Uri.TryCreate(meeting.TelemostUrl.Trim(), UriKind.Absolute, out var call))
                row.Trailing.Add(Ui.Button("Присоединиться", "secondary", () => Model.Environment.OpenLink?.Invoke(call), true, "Открыть звонок в Телемосте"));
        }
        else if (meeting.Status == MeetingStatus.Published)
            row.Trailing.Add(Ui.Text(MeetingStatusTexts.RowTitle(meeting.Status), "label", "AccentText"));
        else
            row.Trailing.Add(new Badge { Text = MeetingStatusTexts.RowTitle(meeting.Status), Tone = Ui.Kit(MeetingStatusTexts.Tone(meeting.Status)) });
        // Recipients with revoked access are excluded from both the avatar stack and the count in
        // its label.
        if (recipients.Count > 0)
            row.Trailing.Add(Ui.Button(Ui.AvatarStack([.. recipients.Select(recipient => recipient.Name)]), "trPlain",
                                       () => Model.Sheet = new TranscriberSheet.Recipients(meeting),
                                       true, $"Получатели: {recipients.Count}. Открыть список"));

        var actions = new List<MenuAction?> { new("Сведения о встрече", () => Model.OpenMeeting(meeting.Id)) };
        // CanEditSchedule, checked against Model.Now, chooses between full schedule editing and a
        // rename-only action.
        if (permissions.CanManage)
            actions.Add(Shared.CanEditSchedule(meeting, Model.Now)
                        ? new MenuAction("Редактировать встречу", () => Model.Sheet = new TranscriberSheet.EditSchedule(meeting))
                        : new MenuAction("Переименовать", () => Model.Sheet = new TranscriberSheet.Rename(meeting)));
        if (permissions.CanDelete)
        {
            // A null entry is placed between the other actions and Delete; the nullable list type
            // exists for this entry.
            actions.Add(null);
            actions.Add(new MenuAction("Удалить", () => Model.Sheet = new TranscriberSheet.Delete(meeting)));
        }
        row.Trailing.Add(Ui.MoreMenu("Действия для встречи " + meeting.Title, actions.ToArray()));
        return row;
    }

    private Control IncomingRequestRow(MeetingAccessRequest request)
    {
        // The busy key "access-" plus the request Id disables both buttons together while a
        // decision for that request is in progress.
        var enabled = !Model.IsBusy("access-" + request.Id);
        return Ui.InlineNotice($"{request.Name} ({request.Email}) запрашивает доступ к записи «{request.MeetingTitle ?? "Встреча"}»", MeetingTone.Accent,
            Ui.Button("Отклонить", "secondary", () => Model.DecideAsync(request, false), enabled),
            Ui.Button("Разрешить", "secondary", () => Model.DecideAsync(request, true), enabled));
    }

    private Control SeriesRow(MeetingSeries series)
    {
        // An empty timezone string is removed by the length filter on the subtitle, so no stray
        // separator appears.
        var details = new List<string> { series.Frequency == SeriesFrequency.Daily ? "Ежедневно" : "Еженедельно", series.Timezone };
        if (series.NextAt is { } next) details.Add("Следующий запуск: " + MeetingDateFormat.SeriesMoment(next, series.Timezone));
        return new ListRow
        {
            Title = series.Title,
            Subtitle = string.Join(" · ", details.Where(part => part.Length > 0)),
            Leading = { Ui.With(Ui.Icon("repeat", 16, "TextSecondary", 1.2), null, 32) },
            Trailing = { Ui.Button("Отменить повторы", "secondary", () => Model.CancelSeriesAsync(series), !Model.IsBusy("series-" + series.Id)) },
        };
    }

    /// <summary>
    /// Staff rows always carry the "расшарена" badge; a null owner name is shown as "владелец
    /// удалён".
    /// </summary>
    private Control StaffMeetingRow(Meeting meeting) => new ListRow
    {
        Title = meeting.Title + " · " + Model.Format.DateAndTime(meeting.ScheduledFor),
        Subtitle = "Владелец: " + (meeting.OwnerName ?? "владелец удалён") + " · Читатели: " + Shared.SharedReaderNames(meeting),
        Leading = { Ui.SourceIcon(Shared.IsTelemostUrl(meeting.TelemostUrl)) },
        Command = new Command(() => Model.OpenMeeting(meeting.Id)),
        Trailing = { new Badge { Text = "расшарена" } },
    };
}
