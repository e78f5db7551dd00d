/*
 * Builds the sheet for creating a meeting, keeping every entered value in Model.CreateForm. Each
 * control edit writes a new copy of that record through a `with` expression, and ShowForm reads
 * the record back into the controls. Update switches between the main form and a recipient picker
 * based on Form.IsPickingRecipients, and Close leaves the picker before it closes the sheet. While
 * the picker is open, the working selection lives in pickedIds, which is copied from the form when
 * the picker opens and written back only on confirm. RecipientPicker rebuilds its rows on each
 * render and repeats the last render whenever the search text changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class CreateMeetingSheet : SheetView
{
    private readonly DateTimeField scheduledAt;
    private readonly TextInput url = new() { PlaceholderText = "https://telemost.yandex.ru/j/…" };
    private readonly TextInput title = new() { PlaceholderText = "Необязательно" };
    private readonly TextInput names = new() { PlaceholderText = "Иван Петров; Мария Иванова" };
    private readonly SegmentedTabs joinMode = Tabs(
        (MeetingJoinMode.Now, "Сейчас"),
        (MeetingJoinMode.Scheduled, "По расписанию"));
    private readonly SegmentedTabs recipientMode = Tabs(
        (MeetingRecipientMode.Organization, "Автоматически"),
        (MeetingRecipientMode.Manual, "Выбрать вручную"));
    private readonly MenuPicker repetition = new("Повторение", "Выберите");
    private readonly MenuPicker folder = new("Моя папка в RAG", "Выберите");
    private readonly ToggleRow copy = new()
    {
        Title = "Отправить мне копию",
        Detail = "Участники запрашивают доступ по ссылке на встречу. Вы подтверждаете запросы.",
    };
    private readonly RecipientPicker picker = new();
    /// <summary>
    /// This is the picker's working selection. Each picker change replaces it, but it reaches the
    /// form only through Подтвердить, so Назад or Close discards it.
    /// </summary>
    private IReadOnlyList<string> pickedIds = [];

    public CreateMeetingSheet(TranscriberModel model) : base(model)
    {
        // The field is built here rather than in an initializer because it needs the model's
        // calendar and the form's current ScheduledAt.
        scheduledAt = new DateTimeField(model.Environment.Calendar, Form.ScheduledAt, "Дата и время подключения");
        // Each handler reads Form when the edit happens, so it copies the latest form and changes
        // just one property.
        OnText(url, text => { Model.CreateForm = Form with { Url = text }; });
        OnText(title, text => { Model.CreateForm = Form with { Title = text }; });
        OnText(names, text => { Model.CreateForm = Form with { ParticipantNames = text }; });
        scheduledAt.Edited = moment => { Model.CreateForm = Form with { ScheduledAt = moment }; };

        joinMode.PropertyChanged += (_, change) =>
        {
            // PropertyChanged fires for every property, so the handler filters on the selection
            // property and on the type of the selected id; any other selection leaves the form
            // unchanged.
            if (change.Property == SegmentedTabs.SelectionProperty &&
                joinMode.Selection is MeetingJoinMode join)
            {
                Model.CreateForm = Form with { JoinMode = join };
            }
        };
        recipientMode.PropertyChanged += (_, change) =>
        {
            if (change.Property == SegmentedTabs.SelectionProperty &&
                recipientMode.Selection is MeetingRecipientMode recipient)
            {
                Model.CreateForm = Form with { RecipientMode = recipient };
            }
        };
        copy.PropertyChanged += (_, change) =>
        {
            if (change.Property == ToggleRow.IsOnProperty)
            {
                Model.CreateForm = Form with { IncludeOrganizer = copy.IsOn };
            }
        };
        // Option ids are built from item.ToString() in ShowForm, so they are enum names and
        // Enum.Parse turns them back into the value.
        repetition.Chosen = value => { Model.CreateForm = Form with { Repetition = Enum.Parse<MeetingRepetition>(value) }; };
        folder.Chosen = value => { Model.CreateForm = Form with { RagCollectionId = value }; };
        // A picker change updates only the local pickedIds and redraws; the model's form stays
        // untouched until confirmation.
        picker.Changed = ids => { pickedIds = ids; Refresh(); };
    }

    private CreateMeetingForm Form => Model.CreateForm;

    /// <summary>
    /// Each tuple becomes a SegmentedTab whose Id is the value that the Selection handlers match by
    /// type and that Ui.Select receives.
    /// </summary>
    private static SegmentedTabs Tabs(params (object id, string title)[] tabs)
    {
        var control = new SegmentedTabs();
        foreach (var item in tabs)
        {
            control.Items.Add(new SegmentedTab { Id = item.id, Title = item.title });
        }

        return control;
    }

    /// <summary>
    /// In picker mode, closing returns to the main form without saving pickedIds; only from the
    /// form does it close the whole sheet.
    /// </summary>
    protected override void Close()
    {
        if (Form.IsPickingRecipients)
        {
            Model.CreateForm = Form with { IsPickingRecipients = false };
            return;
        }

        Model.CloseCreate();
    }

    public override void Update()
    {
        if (Form.IsPickingRecipients)
        {
            ShowPicker();
            return;
        }

        ShowForm();
    }

    private void ShowForm()
    {
        // Form and Now are read once, so the whole render uses one snapshot; the button callbacks
        // below re-read Form because they run later.
        var form = Form;
        var now = Model.Now;
        Title = "Новая встреча";
        // The height is reset because ShowPicker sets 460.
        MinHeight = 0;

        Put(url, form.Url);
        Put(title, form.Title);
        Put(names, form.ParticipantNames);
        scheduledAt.Show(form.ScheduledAt);
        Ui.Select(joinMode, form.JoinMode);
        Ui.Select(recipientMode, form.RecipientMode);
        // The toggle is assigned only when it differs from the form, so a redraw does not write
        // the same value back.
        if (copy.IsOn != form.IncludeOrganizer)
        {
            copy.IsOn = form.IncludeOrganizer;
        }
        repetition.Show(MeetingRepetitions.All.Select(item => new PickerOption(
            item.ToString(), MeetingRepetitions.Title(item))).ToArray(), form.Repetition.ToString());
        // The first option has a null id and is listed ahead of the model's RAG collections.
        folder.Show([new PickerOption(null, "Транскрипты / дата"),
            .. Model.RagCollections.Select(item => new PickerOption(item.Id, item.Name))
        ], form.RagCollectionId);

        var scheduled = form.JoinMode == MeetingJoinMode.Scheduled;
        Control recipients;
        // Organization mode shows the copy toggle in the recipients slot, while Manual mode shows
        // a button that opens the picker.
        if (form.RecipientMode == MeetingRecipientMode.Organization)
        {
            Release(copy);
            recipients = copy;
        }
        else
        {
            // With 0 selected ids the button reads "Выбрать получателей"; with 3 it reads
            // "Выбрано: " followed by MeetingRules.UsersCount(3).
            var summary = form.SelectedUserIds.Count == 0
                ? "Выбрать получателей"
                : "Выбрано: " + MeetingRules.UsersCount(form.SelectedUserIds.Count);
            var choose = Ui.Button(Ui.Row(6,
                new TextBlock { Text = summary, VerticalAlignment = VerticalAlignment.Center },
                Ui.Icon("chevron.right", 10, "Text", 1.6)), "secondary", () =>
                {
                    // Opening the picker seeds it from the last confirmed selection before
                    // switching the form into picking mode.
                    pickedIds = Form.SelectedUserIds;
                    Model.CreateForm = Form with { IsPickingRecipients = true };
                });
            choose.HorizontalAlignment = HorizontalAlignment.Left;
            recipients = Ui.With(choose, null, null, "Выбрать получателей");
        }
        var caret = Ui.Icon("chevron.right", 10, "TextSecondary", 1.8);
        // The caret turns 90 degrees while additional settings are open and stays at 0 when they
        // are closed.
        caret.RenderTransform = new RotateTransform(form.ShowsAdditional ? 90 : 0);
        var toggle = Ui.Button(Ui.Row(6, Ui.Text("Дополнительные настройки", "labelStrong"), caret),
            "trPlain", () => { Model.CreateForm = Form with { ShowsAdditional = !Form.ShowsAdditional }; });
        toggle.HorizontalAlignment = HorizontalAlignment.Left;

        // Conditional rows are null when their condition fails. Schedule rows need Scheduled join
        // mode, and the time-zone row also needs a repetition other than None.
        Show([
            Model.HasOrganization ? null : Ui.InlineNotice("Для записи встречи выберите организацию в аккаунте.", MeetingTone.Neutral),
            Error(),
            Field("Ссылка на Телемост", url, error: form.UrlError),
            Field("Название встречи", title),
            Field("Подключение бота", joinMode),
            scheduled ? Field("Дата и время", scheduledAt, error: form.ScheduleError(now)) : null,
            scheduled ? Field("Повторение", repetition) : null,
            scheduled && form.Repetition != MeetingRepetition.None ? Field(
                "Часовой пояс", Note(Model.Environment.Calendar.TimeZoneIdentifier),
                "Каждый повтор создаёт отдельную запись. Пропущенные во время простоя запуски не догоняются.") : null,
            Model.DirectoryPhase.Failure is { } directoryFailure
                ? Ui.InlineNotice(directoryFailure, MeetingTone.Danger,
                    Ui.Button("Повторить", "secondary", Model.LoadDirectoryAsync)) : null,
            Field("Получатели", recipientMode),
            recipients,
            toggle,
            form.ShowsAdditional ? Field("Моя папка в RAG", folder,
                "Настройка относится к вашему транскрипту; другие получатели выбирают свою папку.",
                Model.RagCollectionsPhase.Failure) : null,
            form.ShowsAdditional ? Field("Имена участников заранее", names,
                "Разделяйте имена точкой с запятой. После диаризации можно сопоставить голоса вручную.") : null,
        ]);
        // Submit is enabled only when no creation is running and the form is valid for the current
        // organization state and time.
        ShowFooter([
            Secondary("Отмена", Model.CloseCreate),
            Primary(Ui.Busy(form.SubmitTitle, Model.IsCreating), Model.SubmitCreateAsync,
                !Model.IsCreating && form.IsValid(Model.HasOrganization, now)),
        ]);
    }

    private void ShowPicker()
    {
        Title = "Получатели";
        MinHeight = 460;
        Release(picker);
        // The picker gets pickedIds, not the form's SelectedUserIds, so unconfirmed clicks stay
        // visible across redraws; any directory failure is replaced by one fixed message.
        picker.Render(Model.Directory, pickedIds, Model.DirectoryPhase.IsLoading,
            Model.DirectoryPhase.Failure is null ? null : "Не удалось загрузить сотрудников компании.",
            () => Model.LoadDirectoryAsync(), "Нет доступных пользователей");
        Show([picker]);
        // Подтвердить is enabled only when at least one user is picked and the directory has
        // loaded.
        ShowFooter([
            Secondary("Назад", () => Model.CreateForm = Form with { IsPickingRecipients = false }),
            Primary("Подтвердить", () =>
            {
                // The copy is completed before assignment, so Model.CreateForm is set only once.
                // The organizer copy follows whether the actor's own id was picked; with no
                // ActorId it is false.
                var form = Form with
                {
                    SelectedUserIds = ValueArray.Create(pickedIds.ToArray()),
                    IncludeOrganizer = Model.ActorId is { } actor && pickedIds.Contains(actor),
                    IsPickingRecipients = false,
                };
                Model.CreateForm = form;
                return Task.CompletedTask;
            }, pickedIds.Count > 0 && Model.DirectoryPhase.IsLoaded),
        ]);
    }
}

/// <summary>
/// A search box sits above a list of check rows. Render keeps its own arguments in a closure so
/// that a search edit can redraw with the same data.
/// </summary>
internal sealed class RecipientPicker : StackPanel
{
    private readonly SearchField search = new() { PlaceholderText = "Поиск по имени или почте" };
    private readonly StackPanel rows = new();
    private Action? render;

    public RecipientPicker()
    {
        Spacing = 12;
        search.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBox.TextProperty) render?.Invoke();
        };
        Children.Add(search);
        Children.Add(rows);
    }

    public Action<IReadOnlyList<string>>? Changed { get; set; }

    public void Render(IReadOnlyList<DirectoryUser> users, IReadOnlyList<string> selection,
        bool isLoading, string? failure, Action? retry, string emptyMessage = "Нет доступных пользователей")
    {
        render = () => Render(users, selection, isLoading, failure, retry, emptyMessage);
        while (Children.Count > 2) Children.RemoveAt(2);
        rows.Children.Clear();
        // Only spaces and tabs are trimmed from the search text.
        var needle = (search.Text ?? "").Trim([' ', '\t']);
        var matched = users.Where(user => MeetingRules.MatchesPerson(user.Name, user.Email, needle)).ToList();
        // allSelected is false for an empty user list, since the count check runs before All.
        var allSelected = users.Count > 0 && users.All(user => selection.Contains(user.Id));
        // The "all users" row appears only without a search and with users. It is Checked when all
        // are selected, Unchecked when the selection is empty and Mixed otherwise, and clicking it
        // clears a full selection or selects everyone.
        if (needle.Length == 0 && users.Count > 0)
        {
            rows.Children.Add(Ui.CheckRow("Все пользователи",
                allSelected ? CheckState.Checked : selection.Count == 0 ? CheckState.Unchecked : CheckState.Mixed,
                () => Changed?.Invoke(allSelected ? [] : [.. users.Select(user => user.Id)])));
        }
        foreach (var user in matched)
        {
            // isOn is fixed at render time. Clicking removes that id or appends it, and Changed
            // receives a new list each time.
            var isOn = selection.Contains(user.Id);
            rows.Children.Add(Ui.CheckRow(user.Name, isOn ? CheckState.Checked : CheckState.Unchecked,
                () => Changed?.Invoke(isOn ? [.. selection.Where(id => id != user.Id)] : [.. selection, user.Id]),
                user.Email, name: $"{user.Name}, {user.Email}"));
        }
        if (matched.Count == 0)
        {
            // The empty note follows a priority order: loading, then failure, then a search with
            // no hits, then emptyMessage.
            var note = isLoading ? "Загружаем сотрудников…"
                : failure is not null ? "Список сотрудников недоступен"
                : needle.Length > 0 ? "Никого не нашли" : emptyMessage;
            rows.Children.Add(Ui.With(Ui.Text(note, "label", "TextSecondary"), new Thickness(12), null, null));
        }
        // The failure notice goes below the rows panel and offers a retry button only when a retry
        // action was given.
        if (failure is not null)
        {
            Children.Add(Ui.InlineNotice(failure, MeetingTone.Danger,
                retry is null ? null : Ui.Button("Повторить загрузку", "secondary", retry)));
        }
    }
}
