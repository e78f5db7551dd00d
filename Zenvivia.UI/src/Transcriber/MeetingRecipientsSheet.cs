/*
 * Shows a meeting's recipients in one sheet that switches between three content states: the
 * searchable list, the add-reader form and a revoke confirmation. The current state is a
 * RecipientsMode record, and every transition goes through Go, which stores the new mode and calls
 * Refresh. Update then dispatches on the mode to rebuild the title, body and footer. Granting,
 * revoking, access decisions and participant matching are all delegated to MeetingDetailModel,
 * whose busy keys disable the matching buttons while an operation runs. Picker choices are kept in
 * fields (candidate, matches) so they survive each rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// The full recipients list, its removal confirmation and adding one reader: three content states
/// in one surface.
/// </summary>
internal sealed class MeetingRecipientsSheet : SheetView
{
    private readonly MeetingDetailModel detail;
    private readonly SearchField search = new() { PlaceholderText = "Поиск по имени или почте" };
    private readonly MenuPicker reader = new("Новый читатель", "Выберите");
    /// <summary>
    /// Maps a participant Id to the user Id picked for it in the attention section; an empty string
    /// means nothing is picked yet.
    /// </summary>
    private readonly Dictionary<string, string> matches = new(StringComparer.Ordinal);
    private RecipientsMode mode;
    /// <summary>
    /// User Id chosen in the add-reader picker; it is reset to null each time the Adding state is
    /// opened from the list.
    /// </summary>
    private string? candidate;
    /// <summary>
    /// Whether the attention disclosure is expanded; the header row toggles it.
    /// </summary>
    private bool showsAttention;

    internal RecipientsMode Mode => mode;

    public MeetingRecipientsSheet(TranscriberModel model, MeetingDetailModel detail,
        RecipientsMode? mode = null, bool showsAttention = false) : base(model)
    {
        this.detail = detail;
        this.mode = mode ?? new RecipientsMode.List();
        this.showsAttention = showsAttention;
        MinHeight = 420;
        // A pending review request is consumed here, so it forces the attention section open once
        // and is then cleared on the shared detail.
        if (detail.ReviewRequested)
        {
            this.showsAttention = true;
            detail.ReviewRequested = false;
        }
        // Typing in the search box and choosing a reader both rebuild the current state.
        OnText(search, _ => Refresh());
        reader.Chosen = value =>
        {
            candidate = value;
            Refresh();
        };
    }

    /// <summary>
    /// One busy key covers the grant and revoke actions here; while it is set, Close is ignored and
    /// the form buttons are disabled.
    /// </summary>
    private bool IsBusy => detail.IsBusy("reader");

    private void Go(RecipientsMode next)
    {
        mode = next;
        Refresh();
    }

    /// <summary>
    /// From the revoke confirmation, closing returns to the list instead of dismissing the whole
    /// sheet.
    /// </summary>
    protected override void Close()
    {
        if (IsBusy) return;
        if (mode is RecipientsMode.Revoking)
        {
            Go(new RecipientsMode.List());
            return;
        }
        Model.Sheet = null;
    }

    /// <summary>
    /// Adding and Revoking are matched explicitly; List and any other mode fall through to the list
    /// view.
    /// </summary>
    public override void Update()
    {
        switch (mode)
        {
            case RecipientsMode.Adding:
                ShowAdding();
                break;
            case RecipientsMode.Revoking revoking:
                ShowRevoking(revoking.Recipient);
                break;
            default:
                ShowList();
                break;
        }
    }

    private void ShowList()
    {
        // A null search text counts as empty. Trimming spaces and tabs chooses the empty message:
        // a needle of "  " with no rows reads as no recipients yet rather than none found.
        var needle = search.Text ?? "";
        var listed = detail.ListedRecipients(needle);
        // The title counts all recipients, not just the filtered rows.
        Title = $"Получатели · {detail.Recipients.Count}";
        Subtitle = null;
        Body.Spacing = 12;
        Control content;
        if (listed.Count == 0)
        {
            content = Note(needle.Trim(' ', '\t').Length == 0
                ? "Получателей пока нет" : "Получатели не найдены");
        }
        else
        {
            var group = new RowGroup();
            foreach (var recipient in listed)
            {
                // A revoke button appears only for managers, and never for the meeting's creator
                // or a recipient whose access is already revoked.
                var manageable = detail.CanManage
                    && recipient.UserId != detail.Meeting?.UserId && !recipient.AccessRevoked;
                group.Items.Add(RecipientRows.Row(recipient, Role(recipient), manageable
                    ? Ui.IconButton("xmark", $"Отозвать доступ у {recipient.Name}",
                        () => Go(new RecipientsMode.Revoking(recipient)), !IsBusy)
                    : null));
            }
            content = group;
        }
        // The same SearchField instance is placed again on every rebuild, so it is released from
        // the previous layout before Show adds it.
        SheetView.Release(search);
        // The directory failure notice is shown only to managers, and its retry reloads the
        // directory through the model.
        Show(Error(), search, Model.DirectoryPhase.Failure is { } directoryFailure && detail.CanManage
            ? Ui.InlineNotice(directoryFailure, MeetingTone.Danger,
                Ui.Button("Повторить", "secondary", Model.LoadDirectoryAsync)) : null, Attention(), content);
        ShowFooter(Secondary("Закрыть", Close), detail.CanManage
            ? SheetView.Primary("Добавить получателей", () =>
            {
                // Opening the form clears the previous pick, switches state first and returns the
                // reader directory load as the button's task.
                candidate = null;
                Go(new RecipientsMode.Adding());
                return detail.LoadReaderDirectoryAsync();
            }) : null);
    }

    /// <summary>
    /// The creator label takes precedence over the revoked label.
    /// </summary>
    private string Role(MeetingRecipient recipient) => recipient.UserId == detail.Meeting?.UserId
        ? "Создатель записи" : recipient.AccessRevoked ? "Доступ отозван" : "Читатель";

    private Control? Attention()
    {
        var requests = detail.PendingJoinRequests;
        var unresolved = detail.UnresolvedParticipants;
        // With no join requests, no unresolved participants and nothing to retry, the section is
        // omitted entirely.
        if (requests.Count == 0 && unresolved.Count == 0 && !detail.CanRetryPublish) return null;
        var group = new RowGroup
        {
            Items =
            {
                Ui.Disclosure("Требуют внимания", detail.AttentionCount, showsAttention,
                    () => { showsAttention = !showsAttention; Refresh(); }),
            },
        };
        // When collapsed, only the header row with the attention count is shown.
        if (!showsAttention) return group;
        foreach (var request in requests)
        {
            // The busy key combines the meeting and user ids, so each request row disables
            // independently.
            var busy = detail.IsBusy("access-" + detail.MeetingId + "-" + request.UserId);
            group.Items.Add(new ListRow
            {
                Title = request.Name + " · " + request.Email,
                Subtitle = "Запрос доступа к записи",
                Leading = { Ui.Avatar(request.Name, 28) },
                Trailing =
                {
                    Ui.Button("Отклонить", "secondary", () => detail.DecideAccessAsync(request.UserId, false), !busy),
                    Ui.Button("Разрешить", "secondary", () => detail.DecideAccessAsync(request.UserId, true), !busy),
                },
            });
        }
        if (detail.CanRetryPublish)
        {
            var busy = detail.IsBusy("retryPublish");
            group.Items.Add(new ListRow
            {
                Title = "Ошибка публикации",
                Trailing = { Ui.Button(Ui.Busy("Повторить публикацию", busy), "secondary",
                    detail.RetryPublishAsync, !busy) },
            });
        }
        if (unresolved.Count > 0)
        {
            group.Items.Add(Ui.With(Ui.Text(
                "Сопоставьте участников с пользователями организации, чтобы отправить им расшифровку.",
                "caption", "TextSecondary", true), new Thickness(16, 8)));
        }
        // Keep each participant's picked match while the user decides on another row.
        foreach (var participant in unresolved)
        {
            group.Items.Add(MatchRow(participant));
        }
        return group;
    }

    private Control MatchRow(MeetingParticipant participant)
    {
        var busy = detail.IsBusy("match-" + participant.Id);
        // A missing entry reads as "", which keeps the publish button disabled until a user is
        // picked.
        var chosen = matches.GetValueOrDefault(participant.Id, "");
        var picker = new MenuPicker($"Получатель для {participant.DisplayName}", "Выбрать получателя");
        picker.Show([.. detail.MatchCandidates(participant)
            .Select(user => new PickerOption(user.Id, user.Name + " · " + user.Email))], chosen);
        // The button's action captured the previous choice, so the choice is stored and the sheet
        // rebuilt to create a button that uses the new value.
        picker.Chosen = value => { matches[participant.Id] = value ?? ""; Refresh(); };
        var match = Ui.Button(Ui.Busy("Допубликовать", busy), "secondary",
            () => detail.MatchParticipantAsync(participant.Id, chosen),
            chosen.Length > 0 && !busy);
        Ui.With(match, new Thickness(8, 0, 0, 0), null, $"Допубликовать для {participant.DisplayName}");
        return Ui.With(Ui.Column(8, Ui.Text(participant.DisplayName, "labelStrong", "Text"),
            Ui.Dock(picker, null, match)),
            new Thickness(16, 12));
    }

    private void ShowAdding()
    {
        var candidates = detail.ReaderCandidates;
        var busy = IsBusy;
        Title = "Добавить читателя";
        Subtitle = null;
        Body.Spacing = 16;
        reader.Show([.. candidates.Select(user =>
            new PickerOption(user.Id, user.Name + " · " + user.Email))], candidate ?? "",
            detail.ReaderDirectoryPhase.IsLoading ? "Загружаем сотрудников…" : "Выберите сотрудника");
        // The picker stays disabled until the directory has loaded and while a grant or revoke is
        // running.
        reader.IsEnabled = !busy && detail.ReaderDirectoryPhase.IsLoaded;
        // The directory outcome belongs beside the field it explains, not up in the error slot
        // where it would read as the last grant's failure.
        Control? directoryNotice = null;
        // A load failure takes priority over the empty-directory note.
        if (detail.ReaderDirectoryPhase.Failure is { } failure)
            directoryNotice = Ui.InlineNotice(failure, MeetingTone.Danger,
                Ui.Button("Повторить", "secondary", detail.LoadReaderDirectoryAsync));
        else if (detail.ReaderDirectoryPhase.IsLoaded && candidates.Count == 0)
            directoryNotice = Note("Все пользователи организации уже добавлены");
        Show(Error(), Field("Сотрудник своей компании", reader), directoryNotice);
        // Granting is enabled only when the current candidate is still in the loaded candidate
        // list, so a stale pick cannot be submitted.
        ShowFooter(
            Secondary("Назад", () => Go(new RecipientsMode.List()), !busy),
            Primary(Ui.Busy("Выдать доступ читателя", busy), async () =>
            {
                // The sheet returns to the list only when the grant reports success; otherwise it
                // stays on the form.
                if (candidate != null && await detail.GrantReaderAsync(candidate))
                    Go(new RecipientsMode.List());
            }, !busy && candidates.Any(user => user.Id == candidate)));
    }

    private void ShowRevoking(MeetingRecipient recipient)
    {
        var busy = IsBusy;
        Title = "Отозвать доступ?";
        Subtitle = recipient.Name;
        Body.Spacing = 12;
        Show(Error(), Note("Встреча станет недоступна этому читателю. "
            + "Опубликованная копия в его RAG будет удалена. Уже скачанные файлы отозвать нельзя."));
        ShowFooter(
            Secondary("Отмена", () => Go(new RecipientsMode.List()), !busy),
            Primary(Ui.Busy("Отозвать доступ", busy), async () =>
            {
                // The sheet returns to the list only when the revoke reports success; otherwise
                // the confirmation stays open.
                if (await detail.RevokeReaderAsync(recipient.UserId))
                    Go(new RecipientsMode.List());
            }, !busy));
    }
}

/// <summary>
/// Sheet states as records; Revoking carries the recipient being confirmed.
/// </summary>
internal abstract record RecipientsMode
{
    public sealed record List : RecipientsMode;
    public sealed record Adding : RecipientsMode;
    public sealed record Revoking(MeetingRecipient Recipient) : RecipientsMode;
}
