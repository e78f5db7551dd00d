/*
 * Five modal sheets and one shared recipient row builder, each drawn from the transcriber model or
 * a detail or calendar model. In every sheet, Update builds new controls from the current model
 * values and passes them to Show for the body and ShowFooter for the buttons. Close overrides
 * ignore a close request while that sheet's operation is still running. The scheduled-meetings
 * sheet keeps its own set of ticked ids between updates. The calendar sheet writes each input
 * change into calendar.EventForm, and Update copies that form back into the inputs.
 */
using Avalonia.Controls;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class AccessRequestsSheet: SheetView {
    public AccessRequestsSheet(TranscriberModel model): base(model) {
        Title = "Запросы на доступ";
        MinHeight = 320;
        Body.Spacing = 12;
    }

    public override void Update() {
        Control? state = null;
        // A load failure comes first and offers a retry that reloads the requests. The empty-list
        // note is checked only when there is no failure.
        if (Model.AccessRequestsPhase.Failure is { } failure) {
            state = Ui.InlineNotice(failure, MeetingTone.Danger, Ui.Button("Повторить", "secondary",
                Model.RefreshAccessRequestsAsync, isEnabled: true));
        } else if (Model.AccessRequests.Count == 0) {
            // With no requests, the text depends on whether a load is in progress.
            state = Note(Model.AccessRequestsPhase.IsLoading ? "Загружаем запросы…" : "Запросов пока нет");
        }
        RowGroup? group = null;
        // This check is separate from the one above, so a failure notice and an already loaded
        // list can appear together.
        if (Model.AccessRequests.Count > 0) {
            group = new RowGroup();
            foreach (var request in Model.AccessRequests) {
                // The fallback label also feeds the avatar, so the avatar and the title always
                // match.
                var organizer = request.OrganizerName ?? "Создатель записи";
                group.Items.Add(new ListRow {
                    Title = organizer,
                    Subtitle = request.CreatedAt is { } created
                        ? Model.Format.DayMonth(created) : null,
                    Leading = { Ui.Avatar(organizer) },
                    Trailing = {
                        new Badge { Text = MeetingStatusTexts.Title(request.Status),
                            Tone = Ui.Kit(request.Status.Tone()) },
                    },
                });
            }
        }
        Show(state, group);
        var close = Secondary("Закрыть", Close);
        // Close is marked as the sheet's default action.
        close.IsDefault = true;
        ShowFooter(close);
    }
}

internal sealed class ScheduledMeetingsSheet: SheetView {
    /// <summary>
    /// Holds meeting ids compared ordinally. It is not readonly because a finished cancellation
    /// replaces it.
    /// </summary>
    private HashSet<string> selection = new(StringComparer.Ordinal);

    public ScheduledMeetingsSheet(TranscriberModel model): base(model) {
        Title = "Запланированные записи";
        Subtitle = "Отметьте записи, которые хотите отменить. Будущие повторы расписания сохранятся.";
        MinHeight = 360; Body.Spacing = 8;
    }

    internal IReadOnlySet<string> Selection => selection;

    protected override void Close() {
        // Closing is refused while cancellation is running, so the sheet stays until the result
        // arrives.
        if (!Model.IsBusy("cancelScheduled")) base.Close();
    }

    public override void Update() {
        var meetings = Model.CancellableScheduled;
        var isBusy = Model.IsBusy("cancelScheduled");
        // The ids are filtered against the current cancellable list, so a ticked id that is no
        // longer listed is not sent. The result is captured by the footer action below, so it
        // reflects the selection as of this Update.
        var chosen = meetings.Where(meeting => selection.Contains(meeting.Id)).Select(m => m.Id).ToList();
        var rows = meetings.Select(meeting => Ui.CheckRow(
            meeting.Title,
            selection.Contains(meeting.Id) ? CheckState.Checked : CheckState.Unchecked,
            () => {
                // Remove returns false when the id is absent, so one statement toggles it: an
                // unticked id is added, a ticked one removed.
                if (!selection.Remove(meeting.Id)) selection.Add(meeting.Id);
                Refresh();
            }, Model.Format.DateAndTime(meeting.ScheduledFor), isEnabled: !isBusy));
        // The list may hold nulls, such as no error or the empty note.
        var content = new List<Control?> { Error() }; content.AddRange(rows);
        // The empty note is added only when there is nothing to cancel.
        content.Add(meetings.Count == 0 ? Note("Нет записей, которые можно отменить.") : null);
        Show(content.ToArray());
        ShowFooter(
            Secondary("Назад", () => Model.Sheet = null, !isBusy),
            Primary(Ui.Busy("Отменить выбранные записи", isBusy), async () => {
                var cancelled = await Model.CancelScheduledAsync(chosen);
                // The ids returned by CancelScheduledAsync become the new selection, and all
                // earlier ticks are dropped.
                selection = new HashSet<string>(cancelled, StringComparer.Ordinal);
                // Refresh runs only if the model still shows this sheet after the await.
                if (Model.Sheet is TranscriberSheet.ManageScheduled) Refresh();
            }, !isBusy && chosen.Count > 0));
    }
}

internal sealed class RecipientListSheet: SheetView {
    private readonly Meeting meeting;
    /// <summary>
    /// One search field instance lives across updates, so typed text and focus survive each
    /// rebuild.
    /// </summary>
    private readonly SearchField search = new() { PlaceholderText = "Поиск по имени или почте" };

    public RecipientListSheet(TranscriberModel model, Meeting meeting): base(model) {
        this.meeting = meeting; MinHeight = 360; Body.Spacing = 12;
        // Every text change re-runs the rendering so the filter applies as the user types.
        OnText(search, _ => Refresh());
    }

    public override void Update() {
        var query = search.Text ?? "";
        // Revoked recipients are left out of both the count and the list. The title counts every
        // visible recipient, not only the filtered ones. For example, with 5 recipients, 1 revoked
        // and 2 matching, the title shows 4 and the sheet shows 2 rows.
        var visible = meeting.Recipients.Where(recipient => !recipient.AccessRevoked).ToList();
        var rows = visible.Where(recipient => MeetingRules.MatchesPerson(recipient.Name, recipient.Email, query))
            .ToList();
        Title = $"Получатели · {visible.Count}";
        Control content;
        if (rows.Count == 0) {
            // Only spaces and tabs are trimmed to decide which note fits: an empty query means the
            // meeting has no recipients, otherwise nothing matched.
            content = Note(query.Trim(' ', '\t').Length == 0 ? "Получателей пока нет" : "Получатели не найдены");
        } else {
            var group = new RowGroup();
            foreach (var recipient in rows) group.Items.Add(RecipientRows.Row(recipient, null));
            content = group;
        }
        // The same search control is passed to Release before Show places it again.
        Release(search);
        Show(search, content);
        var close = Secondary("Закрыть", Close);
        close.IsDefault = true;
        ShowFooter(close);
    }
}

internal static class RecipientRows {
    public static ListRow Row(MeetingRecipient recipient, string? role, Control? trailing = null) {
        // An empty name falls back to the email, and that title also feeds the avatar.
        var title = recipient.Name.Length == 0 ? recipient.Email : recipient.Name;
        var parts = new List<string?> { recipient.Email, role };
        if (recipient.RevocationPending) parts.Add("Удаляем копию из RAG. При ошибке повторим автоматически.");
        // Null and empty parts are dropped before joining. For example, email "a@b" with role
        // "Editor" gives "a@b · Editor", and with no role gives just "a@b".
        var row = new ListRow { Title = title, Subtitle = string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part))), Leading = { Ui.Avatar(title) } };
        // A badge needs three things: access not revoked, a publish state, and a title text for
        // that state. ErrorText replaces the state title when present, and only the Error state
        // gets the danger tone.
        if (!recipient.AccessRevoked && recipient.PublishState is { } state &&
            MeetingStatusTexts.Title(state) is { } stateTitle)
            row.Trailing.Add(new Badge { Text = recipient.ErrorText ?? stateTitle, Tone = state == PublishState.Error ? KitTone.Danger : KitTone.Neutral });
        // The caller's own control comes after the status badge.
        if (trailing is not null) row.Trailing.Add(trailing);
        return row;
    }
}

internal sealed class SummaryGenerateSheet: SheetView {
    private readonly MeetingDetailModel detail;
    private readonly MenuPicker models = new("Модель саммари", "Выберите");

    public SummaryGenerateSheet(TranscriberModel model, MeetingDetailModel detail): base(model) {
        this.detail = detail;
        // A picked option is written straight to the detail model's selected summary model.
        models.Chosen = value => detail.SelectedSummaryModel = value;
    }

    protected override void Close() {
        if (!detail.IsBusy("summary")) base.Close();
    }

    public override void Update() {
        // A null summary counts as not replacing, because null == true is false.
        var replacing = detail.Summary?.HasText == true; var isBusy = detail.IsBusy("summary");
        Title = replacing ? "Перегенерировать саммари" : "Создать саммари";
        Subtitle = replacing ? "Текущий текст и ручные правки будут заменены. Генерация расходует токены создателя записи." : "Генерация расходует токены создателя записи.";
        // The empty id stands for automatic choice. The highlighted option comes from
        // EffectiveSummaryModel, not from the raw selection.
        models.Show([new("", "Автоматически — самая дешёвая доступная"), .. detail.SummaryModels.Select(item => new PickerOption(item.Id, item.Label))], detail.EffectiveSummaryModel);
        // The picker is disabled while busy, while generation runs, or when there are no models to
        // choose.
        models.IsEnabled = !isBusy && !detail.IsSummaryGenerating && detail.SummaryModels.Count > 0;
        Control? modelState = null;
        // A load failure wins. The no-models warning appears only after a successful load that
        // returned nothing.
        if (detail.SummaryModelsPhase.Failure is { } failure)
            modelState = Ui.InlineNotice(failure, MeetingTone.Danger, Ui.Button("Повторить", "secondary",
                detail.LoadSummaryModelsAsync, isEnabled: true));
        else if (detail.SummaryModelsPhase.IsLoaded && detail.SummaryModels.Count == 0)
            modelState = Ui.InlineNotice("Нет доступных моделей с оплатой токенами.", MeetingTone.Warning, []);
        Show(Error(), Field("Модель саммари", models), modelState);
        ShowFooter(Secondary("Отмена", () => Model.Sheet = null, !isBusy),
            Primary(Ui.Busy(replacing ? "Перегенерировать" : "Создать", isBusy), detail.ConfirmGenerationAsync, detail.CanGenerateSummary));
    }
}

internal sealed class CalendarEventSheet: SheetView {
    private readonly MeetingCalendarModel calendar;
    private readonly DateTimeField start;
    private readonly DateTimeField end;
    private readonly TextInput title = new() { PlaceholderText = "Название встречи" };
    private readonly TextInput url = new() { PlaceholderText = "https://telemost.yandex.ru/j/…" };
    private readonly ToggleRow automatic = new() { Title = "Создать ссылку Телемоста автоматически" };

    public CalendarEventSheet(TranscriberModel model, MeetingCalendarModel calendar): base(model) {
        this.calendar = calendar; Title = "Новая встреча в Google Календаре";
        start = new DateTimeField(model.Environment.Calendar, Form.Start, "Начало новой встречи");
        end = new DateTimeField(model.Environment.Calendar, Form.End, "Окончание новой встречи");
        // Each handler rebuilds the record with `with` from the latest EventForm, so editing one
        // field keeps the values of the others.
        OnText(title, text => calendar.EventForm = Form with { Title = text });
        OnText(url, text => calendar.EventForm = Form with { Url = text });
        start.Edited = moment => calendar.EventForm = Form with { Start = moment };
        end.Edited = moment => calendar.EventForm = Form with { End = moment };
        // Only IsOn changes are written back, and other toggle properties are ignored.
        automatic.PropertyChanged += (_, change) => { if (change.Property == ToggleRow.IsOnProperty) calendar.EventForm = Form with { IsAutomatic = automatic.IsOn }; };
    }

    private CalendarEventForm Form => calendar.EventForm;

    protected override void Close() {
        if (!calendar.IsCreating) base.Close();
    }

    public override void Update() {
        var form = Form;
        var pending = calendar.IsEventLocked;
        var inputEnabled = !pending && !calendar.IsCreating;
        Put(title, form.Title); Put(url, form.Url); start.Show(form.Start); end.Show(form.End);
        // IsOn is assigned only when it differs, so the change handler does not write the same
        // value back into the form.
        if (automatic.IsOn != form.IsAutomatic) automatic.IsOn = form.IsAutomatic;
        // Inputs are locked while a pending request exists or while creation runs.
        title.IsEnabled = url.IsEnabled = start.IsEnabled = end.IsEnabled = automatic.IsEnabled = inputEnabled;
        var startField = Field("Начало", start);
        // The 16-unit left margin separates the end field from the start field in the same row.
        var endField = Ui.With(Field("Окончание", end), margin: new Avalonia.Thickness(16, 0, 0, 0));
        Release(automatic);
        Control? discard = null;
        // Discarding is a two-step choice that is only available when a request is pending and
        // idle. The first button sets IsDiscardRequested, which swaps in the warning with confirm
        // and keep buttons.
        if (pending && !calendar.IsCreating) {
            if (calendar.IsDiscardRequested)
                discard = Ui.Column(16,
                    Ui.InlineNotice("Отказ удалит только заявку из приложения. Событие и ссылка Телемоста могли уже создаться и не будут удалены. Проверьте Google Календарь: новая заявка может создать ещё одну встречу.", MeetingTone.Warning),
                    new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = {
                        Secondary("Календарь проверен — начать новую заявку",
                            calendar.DiscardPendingEvent),
                        Secondary("Сохранить прежнюю заявку", () => calendar.IsDiscardRequested = false),
                    } });
            else {
                var refuse = Secondary("Отказаться от заявки", () => calendar.IsDiscardRequested = true);
                refuse.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                discard = refuse;
            }
        }
        // The automatic toggle appears only with a Telemost connection or when it is already on.
        // The manual link field is hidden while automatic mode is on.
        Show(
            pending ? Ui.InlineNotice("Есть незавершённая заявка. Проверка или повтор использует её исходные параметры, даже после закрытия окна.", MeetingTone.Warning) : null,
            calendar.EventError is { } error ? Ui.InlineNotice(error, MeetingTone.Danger) : null,
            Field("Название встречи", title), Ui.Row(0, startField, endField),
            Ui.Text($"Время указано в вашем часовом поясе: {Model.Environment.Calendar.TimeZoneIdentifier}.", "caption", "TextSecondary", true),
            calendar.TelemostConnection is not null || form.IsAutomatic ? automatic : null,
            form.IsAutomatic ? null : Field("Ссылка Телемоста", url),
            Ui.Text("Ссылка сохранится в событии. После создания можно подключить бота. Приглашения участникам не отправляются.", "caption", "TextSecondary", true),
            calendar.EventRecovery is { } link
                ? new SelectableTextBlock { Text = $"Ссылка Телемоста: {link}", FontSize = 12,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    [!TextBlock.ForegroundProperty] = Ui.Res("Text") }
                : null,
            discard);
        // Cancel is disabled during creation. The submit label and enabled state both come from
        // the calendar model.
        ShowFooter(Secondary("Отмена", () => Model.Sheet = null, !calendar.IsCreating),
            Primary(Ui.Busy(calendar.EventSubmitTitle, calendar.IsCreating), calendar.SubmitEventAsync, calendar.CanSubmitEvent));
    }
}
