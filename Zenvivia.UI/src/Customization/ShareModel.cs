/*
 * Drives a share dialog for one resource: it loads the current grants and the candidate list,
 * filters candidates by search text and, on the people tab, by team, keeps a set of selected ids
 * and sends grants in batches. Access and Candidates load independently, and every grant, level
 * change or revoke replaces Access with the server's answer. IsSharing and IsChanging together
 * form IsBusy, which blocks selection edits and new requests while one runs. Choosing everyone at
 * once on the people tab sets a flag that routes RequestShareAsync through a confirmation step
 * before ShareAsync. Server status codes become messages through the per-resource table passed in.
 */
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Выдача доступа сотрудникам и командам компании. Общий для скиллов и прототипов: поиск, массовый выбор и список текущего доступа.</summary>
internal sealed class ShareModel : Model
{
    /// <summary>
    /// Upper bound on changes per GrantBatchAsync call; 1200 selected ids go out as batches of 500,
    /// 500 and 200.
    /// </summary>
    private const int MaximumBatch = 500;

    private readonly CustomizationContext context;
    /// <summary>
    /// Maps a server status code to a user-facing message; statuses missing here fall back to
    /// generic text chosen by the caller.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string> errorByStatus;
    /// <summary>
    /// Called after grants change on the server; replaced by a no-op when the caller passes none.
    /// </summary>
    private readonly Action onChanged;
    private Loadable<ObjectAccess> access;
    private Loadable<AccessCandidates> candidates;
    private ShareAudience audience;
    private string query = "";
    private string teamId = "";
    private AccessLevel level = AccessLevel.Reader;
    /// <summary>
    /// Ids of chosen candidates in click order; an id is never added twice because Toggle and
    /// ToggleEveryone check for it first.
    /// </summary>
    private List<string> selected = [];
    private bool isSharing;
    private bool isChanging;
    private string? failure;
    /// <summary>
    /// Set by ToggleEveryone on the people tab and cleared by any single toggle, query or team
    /// change, so confirmation only appears while the selection still comes from one bulk action.
    /// </summary>
    private bool isConfirmingEveryone;
    private bool isEveryoneChosen;

    public ShareModel(CustomizationContext context, AccessResource resource, string resourceId, string hint, string emptyText,
                      IReadOnlyDictionary<int, string> errorByStatus, Action? onChanged = null)
    {
        this.context = context;
        Resource = resource;
        ResourceId = resourceId;
        Hint = hint;
        EmptyText = emptyText;
        this.errorByStatus = errorByStatus;
        this.onChanged = onChanged ?? (() => { });
    }

    /// <summary>
    /// Factory for skills: only the hint, empty text and status messages are skill-specific, the
    /// rest of the behaviour is shared.
    /// </summary>
    public static ShareModel Skill(Skill skill, CustomizationContext context, Action onChanged) => new(context,
        AccessResource.Skill, skill.Id,
        $"«{skill.Title}»: читатель видит скилл в каталоге и вызывает его в чате. Редактор ещё выпускает новые версии, удаляет скилл и выдаёт доступ. Доступ выдаётся только внутри компании.",
        "Скилл пока доступен только владельцу.",
        new Dictionary<int, string>
        {
            [400] = "Такой доступ выдать нельзя: владельцу он не нужен, а получатель должен быть из вашей компании.",
            [403] = "Доступом к скиллу управляют его владелец, редактор и мастер-админ.",
            [404] = "Скилл или получатель не найдены. Обновите страницу.",
        },
        onChanged);

    public AccessResource Resource { get; }
    public string ResourceId { get; }
    public string Hint { get; }
    public string EmptyText { get; }
    public Loadable<ObjectAccess> Access { get => access; private set => Set(ref access, value); }
    public Loadable<AccessCandidates> Candidates { get => candidates; private set => Set(ref candidates, value); }
    /// <summary>
    /// Empty while access is loading or has failed, so IsGranted then treats nobody as granted.
    /// </summary>
    public IReadOnlyList<AccessGrant> Grants => Access.Value?.Grants ?? [];
    public bool IsBusy => IsSharing || IsChanging;
    public IReadOnlyList<AccessCandidate> Teams => Candidates.Value?.Teams ?? [];
    public ShareAudience Audience
    {
        get => audience;
        set
        {
            // Switching tabs clears the query and the selection, because ShareAsync sends every
            // selected id with the current tab's subject kind and old ids would go out as the
            // wrong kind.
            if (audience == value) return;
            audience = value;
            query = "";
            ResetSelection();
            Raise(nameof(Audience));
        }
    }
    public string Query
    {
        get => query;
        set
        {
            if (query == value) return;
            query = value;
            // A changed filter no longer matches the bulk choice, so the confirmation flag drops;
            // ids already selected stay selected.
            isEveryoneChosen = false;
            Raise(nameof(Query));
        }
    }

    public string TeamId
    {
        get => teamId;
        set
        {
            if (teamId == value) return;
            teamId = value;
            isEveryoneChosen = false;
            Raise(nameof(TeamId));
        }
    }
    public AccessLevel Level { get => level; set => Set(ref level, value); }
    public IReadOnlyList<string> Selected => selected;
    public bool IsSharing { get => isSharing; private set => Set(ref isSharing, value); }
    public bool IsChanging { get => isChanging; private set => Set(ref isChanging, value); }
    public string? Failure { get => failure; private set => Set(ref failure, value); }
    public bool IsConfirmingEveryone
    {
        get => isConfirmingEveryone;
        set => Set(ref isConfirmingEveryone, value);
    }

    /// <summary>Кандидаты текущей вкладки, отфильтрованные по поиску и выбранной команде.</summary>
    public IReadOnlyList<AccessCandidate> VisibleCandidates
    {
        get
        {
            // The teams tab lists company teams; the people tab lists users from the same
            // candidates payload.
            var source = Audience == ShareAudience.People ? (Candidates.Value?.Users ?? []) : Teams;
            var search = Format.SearchKey(Query);
            var items = new List<AccessCandidate>();
            items.AddRange(source
                .Where(candidate =>
                {
                    // The team filter applies only on the people tab and only to users that carry
                    // a team list; a user with null TeamIds passes through.
                    if (Audience == ShareAudience.People && TeamId.Length > 0 && candidate.TeamIds is { } teams && !teams.Contains(TeamId))
                        return false;
                    // Both sides go through Format.SearchKey and an ordinal substring test, so an
                    // empty key keeps every candidate.
                    return search.Length == 0 || Format.SearchKey(TitleOf(candidate)).Contains(search, StringComparison.Ordinal);
                }));
            return items;
        }
    }

    /// <summary>Сотрудник показывается почтой, а без неё — именем; команда — названием. По этому же тексту идёт поиск.</summary>
    public string TitleOf(AccessCandidate candidate) =>
        Audience == ShareAudience.People ? candidate.Email ?? candidate.Name : candidate.Name;

    /// <summary>
    /// Only grants of the current tab's subject kind count, so a user and a team with the same id
    /// are not mixed up.
    /// </summary>
    public bool IsGranted(AccessCandidate candidate) => Grants.Any(grant =>
        grant.SubjectKind == Audience.SubjectKind() && grant.SubjectId == candidate.Id);

    public bool IsSelected(AccessCandidate candidate) => selected.Contains(candidate.Id);

    /// <summary>Кого можно выбрать сейчас: отфильтрованный список без уже выданного доступа.</summary>
    public IReadOnlyList<AccessCandidate> SelectableCandidates
    {
        get
        {
            var items = new List<AccessCandidate>();
            // Rebuilt on every read, so it follows the current filters and the latest loaded
            // grants.
            items.AddRange(VisibleCandidates.Where(candidate => !IsGranted(candidate)));
            return items;
        }
    }

    /// <summary>Все выбираемые кандидаты отмечены, и список не пуст.</summary>
    public bool IsEveryVisibleSelected => SelectableCandidates is { Count: > 0 } selectable
                                          && selectable.All(IsSelected);

    public int SelectedCount => selected.Count;

    public string? EmptyCandidatesText
    {
        get
        {
            // Returns null both while candidates are not loaded and when anything is visible.
            if (Candidates.Value is null || VisibleCandidates.Count > 0) return null;
            // A query of only spaces counts as no search here.
            if (Query.Trim().Length > 0) return "Никого не нашли. Попробуйте другую почту.";
            return Audience == ShareAudience.People ? "Нет доступных получателей." : "В компании нет активных команд.";
        }
    }

    /// <summary>
    /// Both loads run concurrently and each updates its own Loadable, so one can fail while the
    /// other shows data.
    /// </summary>
    public Task LoadAsync() => Task.WhenAll(LoadAccessAsync(), LoadCandidatesAsync());

    public async Task LoadAccessAsync()
    {
        Access = Loadable<ObjectAccess>.Loading;
        try { Access = Loadable<ObjectAccess>.Loaded(await context.Services.Access.AccessAsync(Resource, ResourceId)); }
        catch (Exception error)
        {
            // On cancellation Access stays in the Loading state instead of being marked failed.
            if (ServiceErrors.IsCancellation(error)) return;
            Access = Loadable<ObjectAccess>.Failed("Не удалось загрузить список доступа.");
        }
    }

    public async Task LoadCandidatesAsync()
    {
        Candidates = Loadable<AccessCandidates>.Loading;
        try { Candidates = Loadable<AccessCandidates>.Loaded(await context.Services.Access.CandidatesAsync(Resource, ResourceId)); }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error)) return;
            Candidates = Loadable<AccessCandidates>.Failed("Не удалось загрузить сотрудников и команды.");
        }
    }

    public void Toggle(AccessCandidate candidate)
    {
        // Already granted candidates cannot be selected, and clicks during a request are ignored.
        if (IsBusy || IsGranted(candidate)) return;
        isEveryoneChosen = false;
        // Remove returns false when the id was absent, so this one line both unchecks and checks.
        if (!selected.Remove(candidate.Id)) selected.Add(candidate.Id);
        Changed();
    }

    /// <summary>Отметить всех видимых отфильтрованных или снять отметки — одним действием, без долгого листания списка на сотни человек.</summary>
    public void ToggleEveryone()
    {
        if (IsBusy) return;
        // Works on SelectableCandidates only: if all of them are selected it removes just those
        // ids, keeping selections hidden by the current filter; otherwise it adds the missing
        // ones.
        var ids = SelectableCandidates.Select(candidate => candidate.Id).ToList();
        if (IsEveryVisibleSelected)
        {
            selected.RemoveAll(ids.Contains);
            isEveryoneChosen = false;
        }
        else
        {
            selected.AddRange(ids.Where(id => !selected.Contains(id)));
            // Only the people tab records a bulk choice, so selecting every team shares without
            // confirmation.
            isEveryoneChosen = Audience == ShareAudience.People;
        }
        Changed();
    }

    /// <summary>Если во вкладке сотрудников отмечены все разом, выдача сначала требует подтверждения.</summary>
    public async Task RequestShareAsync()
    {
        if (selected.Count == 0 || IsBusy) return;
        // With the flag set this only opens the confirmation; ShareAsync clears
        // IsConfirmingEveryone when it runs.
        if (isEveryoneChosen && Audience == ShareAudience.People) IsConfirmingEveryone = true;
        else await ShareAsync();
    }

    /// <summary>
    /// The count is the current selection, not the company size, since only listed ids are sent.
    /// </summary>
    public string EveryoneConfirmation =>
        $"Доступ «{level.Title()}» получат {selected.Count} — те, кто сейчас в списке. Новые сотрудники компании доступ не получат: выдайте его им отдельно.";

    public async Task ShareAsync()
    {
        if (selected.Count == 0 || IsBusy) return;
        IsConfirmingEveryone = false;
        IsSharing = true;
        Failure = null;
        // Every change uses the current tab's subject kind and the chosen Level.
        var changes = selected.Select(id => new AccessChange(Audience.SubjectKind(), id, Level)).ToList();
        // Выдача идёт пачками по MaximumBatch; при ошибке уже выданные получатели убираются из выбора,
        // а оставшихся можно дослать.
        var done = new List<string>();
        try
        {
            for (var start = 0; start < changes.Count; start += MaximumBatch)
            {
                var part = changes.Skip(start).Take(MaximumBatch).ToList();
                // Each batch response replaces Access, so grants made before a later failure are
                // already shown.
                Access = Loadable<ObjectAccess>.Loaded(await context.Services.Access.GrantBatchAsync(part, Resource, ResourceId));
                done.AddRange(part.Select(change => change.SubjectId));
            }
            context.Notify(KitTone.Success, changes.Count == 1 ? "Доступ выдан" : $"Доступ выдан: {changes.Count}");
            ResetSelection();
            Changed();
            onChanged();
        }
        catch (Exception error)
        {
            // With 1200 selected and the second batch failing, done holds 500 ids, the other 700
            // stay selected and the message starts with «Выдано 500 из 1200.».
            selected.RemoveAll(done.Contains);
            var progress = done.Count == 0 ? "" : $"Выдано {done.Count} из {changes.Count}. ";
            Failure = progress + (MessageFor(error) ?? "Не удалось поделиться. Попробуйте ещё раз — оставшиеся получатели сохранены.");
            Changed();
            // The owner is notified only when at least one batch went through.
            if (done.Count > 0) onChanged();
        }
        finally { IsSharing = false; }
    }

    /// <summary>
    /// An unchanged level or a busy model returns a completed task without any request.
    /// </summary>
    public Task ChangeLevelAsync(AccessGrant grant, AccessLevel next) => next == grant.Level || IsBusy
        ? Task.CompletedTask
        : ChangeAsync("Уровень доступа изменён",
                      () => context.Services.Access.GrantAsync(new AccessChange(grant.SubjectKind, grant.SubjectId, next), Resource, ResourceId));

    public Task RevokeAsync(AccessGrant grant) => IsBusy
        ? Task.CompletedTask
        : ChangeAsync("Доступ отозван",
                      () => context.Services.Access.RevokeAsync(grant.SubjectKind, grant.SubjectId, Resource, ResourceId));

    /// <summary>
    /// On success the server's ObjectAccess replaces Access; on failure Access keeps its previous
    /// value and only Failure is set.
    /// </summary>
    private async Task ChangeAsync(string success, Func<Task<ObjectAccess>> request)
    {
        IsChanging = true;
        try
        {
            Access = Loadable<ObjectAccess>.Loaded(await request());
            context.Notify(KitTone.Success, success);
            onChanged();
        }
        catch (Exception error)
        {
            Failure = MessageFor(error) ?? "Не удалось изменить доступ. Обновите данные и повторите.";
        }
        finally { IsChanging = false; }
    }

    /// <summary>
    /// Assigns fields directly, so no change notification is raised here; both callers raise one
    /// right after.
    /// </summary>
    private void ResetSelection()
    {
        selected = [];
        isEveryoneChosen = false;
        failure = null;
    }

    /// <summary>
    /// Returns null for errors without a server status and for statuses missing from the table,
    /// leaving the fallback text to the caller.
    /// </summary>
    private string? MessageFor(Exception error)
    {
        var server = ServiceErrors.ServerError(error);
        return server is not null && errorByStatus.TryGetValue(server.Status, out var message) ? message : null;
    }
}
