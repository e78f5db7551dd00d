/*
 * Backs a dialog that shares a knowledge-base folder. It loads the folder's current grants and the
 * candidate recipients (users and companies) separately through the service, then lets the user
 * pick recipients for one access level and sends the grants in batches. Every state change goes
 * through Changed, which rebuilds the CandidateRow and GrantRow snapshots and raises one
 * notification for the whole model. Rows read the owner once when they are built and send their
 * commands back to Toggle, RevokeAsync and ChangeLevelAsync. A busy flag keeps share, level-change
 * and revoke operations from overlapping, and the lifetime object lets late results after close be
 * dropped.
 */
using Zenvivia.Core;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvivia.UI.Knowledge;

/// <summary>
/// Snapshot of one candidate; its values are fixed at construction, so any change in the owner's
/// state needs fresh rows, which Changed builds.
/// </summary>
public sealed class CandidateRow {
    public CandidateRow(RagAccessCandidate candidate, FolderAccessModel owner) {
        Candidate = candidate;
        Title = owner.Title(candidate);
        IsGranted = owner.IsGranted(candidate);
        // Already granted candidates show as checked even though their ids are not in the
        // selection; Toggle ignores them.
        IsChecked = owner.IsGranted(candidate) || owner.IsSelected(candidate);
        // Disabled while an operation runs or when access is already granted, matching the guard
        // in Toggle.
        IsEnabled = !owner.IsBusy && !owner.IsGranted(candidate);
        ToggleCommand = new Command(() => owner.Toggle(candidate));
    }
    public RagAccessCandidate Candidate { get; }
    public string Title { get; }
    /// <summary>
    /// Falls back to Title when the name is empty; for people that is the email if one is present.
    /// </summary>
    public string AvatarText => Candidate.Name.Length > 0 ? Candidate.Name : Title;
    public bool IsGranted { get; }
    public bool IsChecked { get; }
    public bool IsEnabled { get; }
    public string AccessibleValue => IsChecked ? "отмечено" : "не отмечено";
    public Command ToggleCommand { get; }
}

/// <summary>
/// Snapshot of one existing grant, rebuilt by Changed whenever the grant list changes.
/// </summary>
public sealed class GrantRow {
    private readonly FolderAccessModel _owner;

    public GrantRow(RagGrant grant, FolderAccessModel owner) {
        _owner = owner;
        Grant = grant;
        IsEnabled = !_owner.IsBusy;
        // The returned task is discarded; ChangeAsync catches failures and reports them through
        // the owner's Failure text.
        RevokeCommand = new Command(() => _owner.RevokeAsync(grant));
    }
    public RagGrant Grant { get; }
    public string Label => Grant.Label;
    public string SubjectTitle => RagAccessTexts.Title(Grant.SubjectType);
    /// <summary>
    /// Grants whose subject type is Unknown are shown as fixed; IsAdjustable is the inverse for
    /// bindings.
    /// </summary>
    public bool IsFixed => Grant.SubjectType == RagSubjectType.Unknown;
    public bool IsAdjustable => !IsFixed;
    public string LevelTitle => RagAccessTexts.Title(Grant.Level);
    /// <summary>
    /// The setter stores nothing: it starts a level change on the server, and the getter keeps
    /// returning the old level until the new grant list arrives and the rows are rebuilt.
    /// </summary>
    public RagGrantLevel Level {
        get => Grant.Level;
        set => _owner.ChangeLevelAsync(Grant, value);
    }
    /// <summary>
    /// Every row shares the same static option list.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SelectOption> LevelOptions => FolderAccessModel.LevelOptions;
    public string LevelLabel => "Уровень доступа: " + Grant.Label;
    public string RevokeHelp => "Отозвать доступ: " + Grant.Label;
    public bool IsEnabled { get; }
    public Command RevokeCommand { get; }
}

/// <summary>Диалог доступа к папке базы знаний. Уровень выбирается один раз для
/// всего списка, а поиск строится вокруг выбора получателей: сотрудников или команд.</summary>
public sealed class FolderAccessModel : Observable {
    /// <summary>Серверный лимит: одна операция принимает не больше 500 выдач. Больший
    /// список отправляется кусками, а выданное учитывается сразу, чтобы частичный
    /// сбой не выдал кому-то одно и то же во второй раз.</summary>
    internal const int BatchLimit = 500;

    /// <summary>
    /// Built once, with one option per entry in RagAccessTexts.Levels and its display title.
    /// </summary>
    public static IReadOnlyList<SelectOption> LevelOptions { get; } = new List<SelectOption>(
        RagAccessTexts.Levels.Select(level => new SelectOption(level, RagAccessTexts.Title(level))));

    private readonly IRagCollectionsService _service;
    private readonly Action _onChanged;
    private readonly Action _onClose;
    private readonly KnowledgeLifetime _lifetime;
    /// <summary>
    /// Holds candidate ids only; ShareAsync reads them with the current SubjectType, which is why
    /// changing the audience clears them.
    /// </summary>
    private readonly List<string> _selected = new();

    private AccessAudience _audience;
    private RagGrantLevel _level;
    private bool _isBusy;
    private string? _failure;
    private string? _status;
    private bool _isConfirmingEveryone;
    /// <summary>
    /// Set only when ToggleEveryone selects every candidate in the People audience. Any change of
    /// query, team or individual choice clears it, so the confirmation step appears only for a bulk
    /// selection that has not been edited.
    /// </summary>
    private bool _isEveryoneChosen;

    /// <summary>Список доступа и кандидаты грузятся независимо: ошибка одного и
    /// удачный повтор не стирают ни доступ, ни список команд.</summary>
    private LoadPhase _accessPhase = LoadPhase.Idle;
    private IReadOnlyList<RagGrant> _grants = Array.Empty<RagGrant>();
    private LoadPhase _candidatesPhase = LoadPhase.Idle;
    private RagAccessCandidates _candidates = new();
    /// <summary>Строка поиска; при смене получателей она очищается.</summary>
    public string Query {
        get => _query;
        set {
            // A null query becomes an empty string. The bulk-selection flag is cleared because it
            // described the earlier filtered list, but the selected ids are kept.
            _query = value ?? "";
            _isEveryoneChosen = false;
            Changed();
        }
    }
    private string _query = "";
    private string _teamId = "";
    private IReadOnlyList<CandidateRow> _candidateRows = Array.Empty<CandidateRow>();
    private IReadOnlyList<GrantRow> _grantRows = Array.Empty<GrantRow>();
    /// <summary>
    /// The empty id stands for the "all employees" choice, which VisibleCandidates treats as no
    /// team filter.
    /// </summary>
    private IReadOnlyList<SelectOption> _teamOptions = new[] { new SelectOption("", "Все сотрудники") };

    internal FolderAccessModel(string collectionId, string collectionName,
        IRagCollectionsService service, Action? onChanged = null, Action? onClose = null,
        KnowledgeLifetime? lifetime = null) {
        CollectionId = collectionId;
        CollectionName = collectionName;
        _service = service;
        _onChanged = onChanged ?? (() => { });
        _onClose = onClose ?? (() => { });
        _lifetime = lifetime ?? new KnowledgeLifetime();
        CloseCommand = new Command(Close);
        ShareCommand = new Command(() => RequestShareAsync());
        ConfirmEveryoneCommand = new Command(() => ShareAsync());
        BackCommand = new Command(() => IsConfirmingEveryone = false);
        ToggleEveryoneCommand = new Command(ToggleEveryone);
        RetryCandidatesCommand = new Command(() => LoadCandidatesAsync());
        RetryAccessCommand = new Command(() => LoadAccessAsync());
    }

    public string CollectionId { get; }
    public string CollectionName { get; }

    public LoadPhase AccessPhase => _accessPhase;
    public IReadOnlyList<RagGrant> Grants => _grants;
    public LoadPhase CandidatesPhase => _candidatesPhase;
    public RagAccessCandidates Candidates => _candidates;

    public AccessAudience Audience {
        get => _audience;
        set {
            // Setting the same audience does nothing; otherwise the query, selection, bulk flag
            // and failure are reset, while TeamId is kept.
            if (_audience == value) return;
            _audience = value;
            _query = "";
            ResetSelection();
            Changed();
        }
    }

    public string TeamId {
        get => _teamId;
        set {
            // An empty team id disables the team filter, which applies only in the People
            // audience.
            _teamId = value ?? "";
            _isEveryoneChosen = false;
            Changed();
        }
    }

    public RagGrantLevel Level {
        get => _level;
        set {
            // The level applies to every recipient in the next ShareAsync; existing grants are not
            // touched.
            _level = value;
            Changed();
        }
    }

    public IReadOnlyList<string> Selected => _selected;
    public bool IsBusy => _isBusy;
    public string? Failure => _failure;
    public string? Status => _status;
    public bool IsConfirmingEveryone {
        get => _isConfirmingEveryone;
        set {
            _isConfirmingEveryone = value;
            Changed();
        }
    }
    public IReadOnlyList<RagAccessCandidate> Teams => _candidates.Companies;
    /// <summary>
    /// Ties the selected ids to a grant subject type: the People audience gives users, any other
    /// audience gives companies.
    /// </summary>
    private RagSubjectType SubjectType => _audience == AccessAudience.People
        ? RagSubjectType.User : RagSubjectType.Company;

    public IReadOnlyList<RagAccessCandidate> VisibleCandidates {
        get {
            // The search text is trimmed and lowercased with the invariant culture, for example "
            // Ann " becomes "ann".
            var needle = _query.Trim().ToLowerInvariant();
            var source = _audience == AccessAudience.People ? _candidates.Users : _candidates.Companies;
            // Builds a new list on every read, so the counts and rows derived from it always
            // reflect the current query, team and audience.
            return new List<RagAccessCandidate>(source.Where(candidate => {
                if (_audience == AccessAudience.People && _teamId.Length > 0) {
                    var teams = candidate.TeamIds;
                    // A person with no team list at all passes the team filter; only a non-null
                    // list without the team id excludes them.
                    if (teams is not null && !teams.Contains(_teamId)) return false;
                }
                return needle.Length == 0
                    || Title(candidate).ToLowerInvariant().Contains(needle, StringComparison.Ordinal);
            }));
        }
    }

    /// <summary>
    /// People are shown by email, or by name when there is no email; companies are shown by name.
    /// </summary>
    public string Title(RagAccessCandidate candidate)
        => _audience == AccessAudience.People ? (candidate.Email ?? candidate.Name) : candidate.Name;

    /// <summary>Выданных нельзя поставить второй раз: команда перезаписала бы уровень
    /// одного человека, и на экране казалось бы, что было запрошено именно это.</summary>
    public bool IsGranted(RagAccessCandidate candidate)
        => _grants.Any(grant => grant.SubjectType == SubjectType && grant.SubjectId == candidate.Id);

    /// <summary>
    /// Visible candidates minus those already granted for the current subject type.
    /// </summary>
    public IReadOnlyList<RagAccessCandidate> SelectableCandidates
        => new List<RagAccessCandidate>(VisibleCandidates.Where(candidate => !IsGranted(candidate)));

    public bool IsEveryVisibleSelected {
        get {
            var visible = SelectableCandidates;
            // False for an empty list, so ToggleEveryone then takes its select branch. Example: 3
            // selectable and 2 selected gives false, and the toggle adds the third.
            return visible.Count > 0 && visible.All(candidate => _selected.Contains(candidate.Id));
        }
    }

    public bool IsSelected(RagAccessCandidate candidate) => _selected.Contains(candidate.Id);

    /// <summary>Пустой список на странице поиска — ответ на запрос; пустая база при
    /// пустой строке — другая причина, и показывать ей «измените запрос» незачем.</summary>
    public string EmptyCandidatesText => Query.Trim().Length > 0
        ? "Никого не нашли. Попробуйте другую почту."
        : _audience == AccessAudience.People
            ? "Нет доступных получателей."
            : "В компании нет активных команд.";

    /// <summary>Отдельный текст подтверждения при выборе всех сотрудников.</summary>
    public string EveryoneConfirmationText
        => $"Доступ «{RagAccessTexts.Title(_level)}» получат {_selected.Count} — те, кто сейчас "
            + "в списке. Новые сотрудники компании доступ не получат: выдайте его им отдельно.";

    public string Description
        => $"«{CollectionName}»: читатель ищет по папке и получает ответы на её основе. "
            + "Редактор ещё загружает, заменяет и удаляет файлы и выдаёт доступ. "
            + "Вложенные папки наследуют доступ.";

    /// <summary>
    /// The team filter, search prompt and labels below all switch on this audience test.
    /// </summary>
    public bool IsPeople => _audience == AccessAudience.People;
    public bool IsIdle => !_isBusy;

    public string SearchPrompt => _audience == AccessAudience.People ? "Поиск по почте" : "Поиск команды";
    public IReadOnlyList<SelectOption> TeamOptions => _teamOptions;
    /// <summary>
    /// Recomputed on every read from the current filters.
    /// </summary>
    public string SelectableText => $"Можно выдать: {SelectableCandidates.Count}";
    public string SelectedText => $"Выбрано: {_selected.Count}";
    /// <summary>
    /// The toggle stays off while busy or when nothing visible can be granted.
    /// </summary>
    public bool CanToggleEveryone => !_isBusy && SelectableCandidates.Count > 0;
    public bool CanShare => _selected.Count > 0 && !_isBusy;
    public bool HasFailure => _failure is not null;
    /// <summary>
    /// A failure hides the status, so the two messages never show together.
    /// </summary>
    public bool HasStatus => _failure is null && _status is not null;
    public bool IsCandidatesWaiting => _candidatesPhase.IsWaiting;
    public bool IsCandidatesFailed => _candidatesPhase.IsFailed;
    public string? CandidatesFailure => _candidatesPhase.Message;
    public IReadOnlyList<CandidateRow> CandidateRows => _candidateRows;
    /// <summary>
    /// The candidate list and the empty text are shown only once loading has finished, so neither
    /// appears during loading or after a failure.
    /// </summary>
    public bool ShowsCandidates => _candidatesPhase.IsLoaded && _candidateRows.Count > 0;
    public bool ShowsNoCandidates => _candidatesPhase.IsLoaded && _candidateRows.Count == 0;
    /// <summary>Высота прокручиваемого списка кандидатов: небольшой список
    /// показывается целиком, длинный ограничен.</summary>
    public double CandidatesHeight => Math.Min(_candidateRows.Count * 45, 181);
    /// <summary>
    /// The list heading follows the audience.
    /// </summary>
    public string CandidatesLabel => IsPeople ? "Получатели" : "Команды";

    public bool IsAccessWaiting => _accessPhase.IsWaiting;
    public bool IsAccessFailed => _accessPhase.IsFailed;
    public string? AccessFailure => _accessPhase.Message;
    public IReadOnlyList<GrantRow> GrantRows => _grantRows;
    public bool ShowsGrants => _accessPhase.IsLoaded && _grants.Count > 0;
    public bool ShowsNoGrants => _accessPhase.IsLoaded && _grants.Count == 0;
    /// <summary>
    /// The sharing view and the confirmation view are mutually exclusive.
    /// </summary>
    public bool IsSharing => !_isConfirmingEveryone;

    public Command CloseCommand { get; }
    public Command ShareCommand { get; }
    public Command ConfirmEveryoneCommand { get; }
    public Command BackCommand { get; }
    public Command ToggleEveryoneCommand { get; }
    public Command RetryCandidatesCommand { get; }
    public Command RetryAccessCommand { get; }

    /// <summary>Смена выбора, загрузка или ошибка — всё переводится в строки один раз здесь.</summary>
    private void Changed() {
        // After close, results arriving late do not rebuild rows or notify the view.
        if (_lifetime.IsClosed) return;
        _candidateRows = new List<CandidateRow>(
            VisibleCandidates.Select(candidate => new CandidateRow(candidate, this)));
        _grantRows = new List<GrantRow>(_grants.Select(grant => new GrantRow(grant, this)));
        // The empty name is raised once instead of listing every derived property.
        Raise("");
    }

    private void Close() {
        // Closing is refused while a share or change is running.
        if (_isBusy) return;
        _onClose();
    }

    /// <summary>
    /// Both loads start before either is awaited, so they run together; each records its own
    /// service failure in its phase instead of throwing.
    /// </summary>
    public async Task LoadAsync() {
        var access = LoadAccessAsync();
        var loadingCandidates = LoadCandidatesAsync();
        await access;
        await loadingCandidates;
    }

    public async Task LoadAccessAsync() {
        // Previous grants stay in place while loading and after a failure; only the phase changes.
        _accessPhase = LoadPhase.Loading;
        Changed();
        try {
            var loaded = await _service.AccessAsync(CollectionId, _lifetime.Token);
            if (_lifetime.IsClosed) return;
            _grants = loaded.Grants;
            _accessPhase = LoadPhase.Loaded;
        } catch (Exception error) {
            // After close or cancellation the method returns without the final Changed.
            if (_lifetime.IsClosed || KnowledgeErrorText.IsCancellation(error)) return;
            _accessPhase = LoadPhase.Failed("Не удалось загрузить список доступа.");
        }
        Changed();
    }

    public async Task LoadCandidatesAsync() {
        _candidatesPhase = LoadPhase.Loading;
        Changed();
        try {
            var loaded = await _service.AccessCandidatesAsync(CollectionId, _lifetime.Token);
            if (_lifetime.IsClosed) return;
            _candidates = loaded;
            // Rebuilds the team filter options with "all employees" first, followed by one option
            // per loaded company.
            _teamOptions = new List<SelectOption> { new("", "Все сотрудники") }
                .Concat(loaded.Companies.Select(team => new SelectOption(team.Id, team.Name)))
                .ToList();
            _candidatesPhase = LoadPhase.Loaded;
        } catch (Exception error) {
            if (_lifetime.IsClosed || KnowledgeErrorText.IsCancellation(error)) return;
            _candidatesPhase = LoadPhase.Failed("Не удалось загрузить сотрудников и команды.");
        }
        Changed();
    }

    public void Toggle(RagAccessCandidate candidate) {
        // Ignored while busy and for already granted candidates.
        if (_isBusy || IsGranted(candidate)) return;
        // Выбор по одному отменяет выбор всех сразу.
        _isEveryoneChosen = false;
        // Remove returns false when the id was absent, so this flips membership in a single step.
        if (!_selected.Remove(candidate.Id)) _selected.Add(candidate.Id);
        Changed();
    }

    /// <summary>Выбирает всех видимых доступных кандидатов или снимает с них
    /// отметку. Выданное пропускается: массовая выдача не перезаписывает уровень
    /// тем, кому доступ уже дали.</summary>
    public void ToggleEveryone() {
        if (_isBusy) return;
        // Only ids that are visible under the current filters and not yet granted are affected.
        var visible = SelectableCandidates.Select(candidate => candidate.Id).ToList();
        if (IsEveryVisibleSelected) {
            // Removes only the visible ids; selections hidden by the current filter survive.
            _selected.RemoveAll(visible.Contains);
            _isEveryoneChosen = false;
        } else {
            _selected.AddRange(visible.Where(id => !_selected.Contains(id)));
            // The bulk flag is set only in the People audience, since only that audience asks for
            // confirmation.
            _isEveryoneChosen = _audience == AccessAudience.People;
        }
        Changed();
    }

    private void ResetSelection() {
        _selected.Clear();
        _isEveryoneChosen = false;
        _failure = null;
    }

    /// <summary>Выбор всех сотрудников сначала просит подтверждения; остальные
    /// выдачи уходят сразу.</summary>
    public Task RequestShareAsync() {
        // Does nothing with an empty selection or while busy.
        if (_selected.Count == 0 || _isBusy) return Task.CompletedTask;
        // A bulk selection of people stops here and shows the confirmation; ConfirmEveryoneCommand
        // then calls ShareAsync directly.
        if (_isEveryoneChosen && _audience == AccessAudience.People) {
            IsConfirmingEveryone = true;
            return Task.CompletedTask;
        }
        return ShareAsync();
    }

    public async Task ShareAsync() {
        if (_selected.Count == 0 || _isBusy) return;
        _isConfirmingEveryone = false;
        _isBusy = true;
        _failure = null;
        _status = null;
        Changed();
        // Captures the ids and the level at the start, so edits made during the operation do not
        // change what is sent.
        var changes = _selected.Select(id => new RagGrantChange(SubjectType, id, _level)).ToList();
        var done = new List<string>();
        try {
            // Example: 1200 selected ids are sent as three calls of 500, 500 and 200.
            for (var start = 0; start < changes.Count; start += BatchLimit) {
                var part = changes.Skip(start).Take(BatchLimit).ToList();
                var access = await _service.GrantAsync(CollectionId, part, _lifetime.Token);
                if (_lifetime.IsClosed) return;
                // The server's grant list replaces the local one after every batch, so granted
                // recipients show up even if a later batch fails.
                _grants = access.Grants;
                done.AddRange(part.Select(change => change.SubjectId));
            }
            // One recipient gets a plain message; several get the count.
            _status = changes.Count == 1 ? "Доступ выдан" : $"Доступ выдан: {changes.Count}";
            // On full success the selection, bulk flag and failure are cleared, and the owner is
            // notified through onChanged.
            ResetSelection();
            _onChanged();
        } catch (Exception error) {
            if (_lifetime.IsClosed) return;
            // Granted ids leave the selection so a retry sends only the rest. Example: a failure
            // on the second of three batches leaves 700 of 1200 selected and reports 500 of 1200
            // as granted.
            _selected.RemoveAll(done.Contains);
            var progress = done.Count == 0 ? "" : $"Выдано {done.Count} из {changes.Count}. ";
            _failure = progress + (Message(error) ?? "Не удалось поделиться. "
                + "Попробуйте ещё раз — оставшиеся получатели сохранены.");
            // Успешно выданное уже в списке доступа: список в карточке не должен
            // врать о том, что выдачи нет.
            if (done.Count > 0) _onChanged();
        }
        // Busy is cleared after success or a handled failure, re-enabling the rows on the
        // following rebuild.
        _isBusy = false;
        Changed();
    }

    public Task ChangeLevelAsync(RagGrant grant, RagGrantLevel next) {
        // Choosing the current level sends nothing.
        if (next == grant.Level) return Task.CompletedTask;
        // A level change is a grant for the same subject with the new level, which replaces the
        // existing one.
        return ChangeAsync("Уровень доступа изменён",
            () => _service.GrantAsync(CollectionId, new[] { new RagGrantChange(grant.SubjectType, grant.SubjectId, next) },
                _lifetime.Token));
    }

    /// <summary>
    /// Removes one subject's grant; it shares ChangeAsync's busy guard, messages and refresh.
    /// </summary>
    public Task RevokeAsync(RagGrant grant)
        => ChangeAsync("Доступ отозван",
            () => _service.RevokeAsync(CollectionId, grant.SubjectType, grant.SubjectId, _lifetime.Token));

    private async Task ChangeAsync(string success, Func<Task<RagFolderAccess>> action) {
        // A second request while one is running is dropped silently, not queued.
        if (_isBusy) return;
        _isBusy = true;
        _failure = null;
        _status = null;
        Changed();
        try {
            var access = await action();
            if (_lifetime.IsClosed) return;
            // The server response becomes the new grant list and the owner is told through
            // onChanged.
            _grants = access.Grants;
            _status = success;
            _onChanged();
        } catch (Exception error) {
            if (_lifetime.IsClosed) return;
            // Known server refusals get specific text from Message; any other error gets the
            // generic text.
            _failure = Message(error) ?? "Не удалось изменить доступ. Обновите данные и повторите.";
        }
        _isBusy = false;
        Changed();
    }

    /// <summary>Понятный текст для известных отказов сервера и сбоев соединения.</summary>
    internal static string? Message(Exception error) => error switch {
        ApiException { Connection: { } connection } =>
            ConnectionFailures.Message(connection),
        ApiException { Server.Status: 400 } =>
            "Такой доступ выдать нельзя: владельцу он не нужен, а получатель должен быть из организации папки.",
        ApiException { Server.Status: 403 } =>
            "Доступом к папке управляют её владелец, редактор и мастер-админ.",
        ApiException { Server.Status: 404 } =>
            "Папка или получатель не найдены. Закройте окно и откройте его снова.",
        _ => null,
    };

    /// <summary>Показывает готовые данные без обращения к серверу.</summary>
    internal void Show(IReadOnlyList<RagGrant> shownGrants, RagAccessCandidates shownCandidates,
        IReadOnlyList<string>? shownSelected = null) {
        // Sets grants, candidates and selection directly and marks both phases as loaded without
        // calling the service.
        _grants = shownGrants;
        _candidates = shownCandidates;
        _teamOptions = new List<SelectOption> { new("", "Все сотрудники") }
            .Concat(shownCandidates.Companies.Select(team => new SelectOption(team.Id, team.Name)))
            .ToList();
        _selected.Clear();
        _selected.AddRange(shownSelected ?? Array.Empty<string>());
        _accessPhase = LoadPhase.Loaded;
        _candidatesPhase = LoadPhase.Loaded;
        Changed();
    }

    /// <summary>
    /// Sets the failure and status texts directly; HasStatus still hides the status whenever a
    /// failure is set.
    /// </summary>
    internal void Show(string? shownFailure, string? shownStatus) {
        _failure = shownFailure;
        _status = shownStatus;
        Changed();
    }
}
