/*
 * Holds the state behind sharing one project: it loads the existing grants and the candidate users
 * and companies, filters candidates by audience, team and search text, and tracks which candidate
 * ids are selected. Sharing sends the selection in batches, while ChangeLevelAsync and RevokeAsync
 * edit single grants; each replaces Grants with the list the API returns. IsSharing and IsChanging
 * together form IsBusy, which blocks overlapping operations and selection edits. RequestShareAsync
 * may only raise IsConfirmingAll, leaving the caller to follow up with ShareAsync.
 */
using System.Globalization;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public sealed class ShareModel : ProjectsObservable
{
    private readonly ProjectsHub hub;
    /// <summary>
    /// Selected candidate ids, edited in place; because no property setter runs on these edits,
    /// each method that edits it calls Changed() itself.
    /// </summary>
    private readonly List<string> selected = [];
    private ShareAudience audience;
    private string query = "", teamId = "";
    private AccessGrantLevel level;
    /// <summary>
    /// isAllChosen is set only by a select-all in the Users audience. Any toggle, query change or
    /// team change clears it, and it decides whether sharing needs confirmation first.
    /// </summary>
    private bool isAllChosen, isConfirmingAll, isLoadingGrants;
    private string? grantsError;
    private IReadOnlyList<AccessGrant> grants = [];
    private AccessCandidates candidates = new() { Users = [], Companies = [] };
    private bool isLoadingCandidates;
    private string? candidatesError;
    private bool isSharing, isChanging;
    private string? failure;

    public ShareModel(string projectId, string projectName, ProjectsHub hub)
    {
        ProjectId = projectId;
        ProjectName = projectName;
        this.hub = hub;
        Root = hub;
    }

    public string ProjectId { get; }
    public string ProjectName { get; }
    public ShareAudience Audience { get => audience; private set => Change(ref audience, value); }
    public string Query { get => query; private set => Change(ref query, value); }
    public string TeamId { get => teamId; private set => Change(ref teamId, value); }
    public AccessGrantLevel Level { get => level; set => Change(ref level, value); }
    public IReadOnlyList<string> Selected => selected;
    public bool IsAllChosen { get => isAllChosen; private set => Change(ref isAllChosen, value); }
    public bool IsConfirmingAll { get => isConfirmingAll; set => Change(ref isConfirmingAll, value); }
    public IReadOnlyList<AccessGrant> Grants { get => grants; private set => Change(ref grants, value); }
    public bool IsLoadingGrants { get => isLoadingGrants; private set => Change(ref isLoadingGrants, value); }
    public string? GrantsError { get => grantsError; private set => Change(ref grantsError, value); }
    public AccessCandidates Candidates { get => candidates; private set => Change(ref candidates, value); }
    public bool IsLoadingCandidates { get => isLoadingCandidates; private set => Change(ref isLoadingCandidates, value); }
    public string? CandidatesError { get => candidatesError; private set => Change(ref candidatesError, value); }
    public bool IsSharing { get => isSharing; private set => Change(ref isSharing, value); }
    public bool IsChanging { get => isChanging; private set => Change(ref isChanging, value); }
    public string? Failure { get => failure; private set => Change(ref failure, value); }
    private IProjectsApi Api => hub.Services.Projects;

    private AccessSubjectType SubjectType =>
        Audience == ShareAudience.Users ? AccessSubjectType.User : AccessSubjectType.Company;

    public bool IsBusy => IsSharing || IsChanging;
    public IReadOnlyList<AccessCandidate> Teams => Candidates.Companies;

    private IReadOnlyList<AccessCandidate> Pool =>
        Audience == ShareAudience.Users ? Candidates.Users : Candidates.Companies;
    /// <summary>
    /// The team filter applies only in the Users audience and only when TeamId is non-empty. The
    /// query is trimmed and folded, then matched as an ordinal substring of the folded Label, so an
    /// empty or all-space query keeps every candidate in the pool.
    /// </summary>
    public IReadOnlyList<AccessCandidate> Visible
    {
        get
        {
            string needle = ProjectsText.Folded(Query.Trim());
            return
            [
                .. Pool.Where(candidate => (Audience != ShareAudience.Users || TeamId.Length == 0 || candidate.TeamIds.Contains(TeamId)) &&
                    (needle.Length == 0 || ProjectsText.Folded(Label(candidate)).Contains(needle, StringComparison.Ordinal)))
            ];
        }
    }
    /// <summary>
    /// Only grants of the current audience's subject type count, so a company grant never marks a
    /// user with the same id as granted.
    /// </summary>
    public bool IsGranted(AccessCandidate candidate) => Grants.Any(grant => grant.SubjectType == SubjectType && grant.SubjectId == candidate.Id);
    public IReadOnlyList<AccessCandidate> Selectable { get => [.. Visible.Where(candidate => !IsGranted(candidate))]; }
    /// <summary>
    /// Returns false when nothing is selectable, so ToggleAll then takes the add branch and adds
    /// nothing.
    /// </summary>
    public bool AreAllVisibleSelected { get { var visible = Selectable; return visible.Count > 0 && visible.All(candidate => selected.Contains(candidate.Id)); } }
    public bool IsSelected(AccessCandidate candidate) => IsGranted(candidate) || selected.Contains(candidate.Id);
    /// <summary>
    /// In the Users audience a candidate without an email is shown, and searched, by name.
    /// </summary>
    public string Label(AccessCandidate candidate) => Audience == ShareAudience.Users ? candidate.Email ?? candidate.Name : candidate.Name;
    /// <summary>
    /// Returns no text while loading, after a load error, or when rows exist; otherwise a search
    /// message takes precedence over the audience-specific one.
    /// </summary>
    public string? EmptyText => IsLoadingCandidates || CandidatesError is not null || Visible.Count > 0 ? null
        : Query.Trim().Length > 0 ? "Никого не нашли. Попробуйте другую почту."
        : Audience == ShareAudience.Users ? "Нет доступных получателей." : "В компании нет активных команд.";

    /// <summary>
    /// Both loads start before either is awaited, so they run concurrently; each writes
    /// non-cancellation failures to its own error property.
    /// </summary>
    public async Task LoadAsync() { var grants = LoadGrantsAsync(); var candidates = LoadCandidatesAsync(); await grants; await candidates; }
    public async Task LoadGrantsAsync()
    {
        IsLoadingGrants = true; GrantsError = null;
        try { Grants = await Api.AccessAsync(ProjectId); }
        catch (Exception error) when (error is not OperationCanceledException) { GrantsError = "Не удалось загрузить список доступа."; }
        finally { IsLoadingGrants = false; }
    }
    public async Task LoadCandidatesAsync()
    {
        IsLoadingCandidates = true; CandidatesError = null;
        try { Candidates = await Api.AccessCandidatesAsync(ProjectId); }
        catch (Exception error) when (error is not OperationCanceledException) { CandidatesError = "Не удалось загрузить сотрудников и команды."; }
        finally { IsLoadingCandidates = false; }
    }

    public void SetAudience(ShareAudience value)
    {
        if (value == Audience) return;
        // Selected ids belong to the previous pool, so the query and selection are cleared; TeamId
        // is kept.
        Audience = value; Query = ""; ResetSelection();
    }
    /// <summary>
    /// The filter change drops the select-all flag but keeps already selected ids, including ones
    /// now hidden.
    /// </summary>
    public void SetQuery(string value) { Query = value; IsAllChosen = false; }
    public void SetTeam(string value) { TeamId = value; IsAllChosen = false; }
    public void Toggle(AccessCandidate candidate)
    {
        // Granted candidates cannot be toggled; IsSelected already reports them as selected.
        if (IsGranted(candidate) || IsBusy) return;
        IsAllChosen = false;
        // Remove returns false when the id is absent, in which case it is added, giving a toggle.
        if (!selected.Remove(candidate.Id)) selected.Add(candidate.Id);
        Changed();
    }
    public void ToggleAll()
    {
        if (IsBusy) return;
        // Materialised before the selection changes, since AreAllVisibleSelected and the add step
        // read the same list.
        var ids = Selectable.Select(candidate => candidate.Id).ToList();
        if (AreAllVisibleSelected)
        {
            // Only currently selectable ids are removed; selections hidden by the filter survive.
            selected.RemoveAll(ids.Contains);
            IsAllChosen = false;
        }
        else
        {
            selected.AddRange(ids.Where(id => !selected.Contains(id)));
            // Companies never set the flag, so sharing with them never asks for confirmation.
            IsAllChosen = Audience == ShareAudience.Users;
        }
        Changed();
    }
    private void ResetSelection() { selected.Clear(); IsAllChosen = false; Failure = null; Changed(); }

    public async Task RequestShareAsync()
    {
        if (selected.Count == 0 || IsBusy) return;
        // Only raises the confirmation flag and returns; nothing is sent until ShareAsync is
        // called.
        if (IsAllChosen && Audience == ShareAudience.Users) IsConfirmingAll = true;
        else await ShareAsync();
    }

    public async Task ShareAsync()
    {
        if (selected.Count == 0 || IsBusy) return;
        IsConfirmingAll = false; IsSharing = true; Failure = null;
        // Every change uses the audience and Level current at this moment, via ToChange.
        var changes = selected.Select(id => ToChange(id)).ToList();
        var completed = new List<string>();
        try
        {
            // Sends consecutive slices; with 25 ids and a limit of 10 this makes three calls of
            // 10, 10 and 5.
            for (var index = 0; index < changes.Count; index += ProjectRules.AccessBatchLimit)
            {
                var batch = changes.Skip(index).Take(ProjectRules.AccessBatchLimit).ToList();
                var grants = await Api.GrantBatchAsync(ProjectId, batch);
                // Grants is replaced after each batch, so earlier successes stay visible if a
                // later batch fails.
                Grants = grants;
                completed.AddRange(batch.Select(change => change.SubjectId));
            }
            // One change gets the plain notice; otherwise the count is formatted with invariant
            // culture.
            hub.Show(new Notice(changes.Count == 1 ? "Доступ выдан" : string.Create(CultureInfo.InvariantCulture, $"Доступ выдан: {changes.Count}")));
            ResetSelection();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Succeeded ids leave the selection so a retry sends only the rest: if the third of
            // those batches fails, 20 are removed and 5 remain, and the text starts with 20 of 25.
            selected.RemoveAll(completed.Contains);
            Failure = (completed.Count == 0 ? "" : string.Create(CultureInfo.InvariantCulture, $"Выдано {completed.Count} из {changes.Count}. ")) + ProjectsFailures.FailureText(error, "Не удалось поделиться. Попробуйте ещё раз — оставшиеся получатели сохранены.");
        }
        finally { IsSharing = false; }
    }
    public async Task ChangeLevelAsync(AccessGrant grant, AccessGrantLevel level)
    {
        // Choosing the current level is a no-op.
        if (level == grant.Level || IsBusy) return;
        IsChanging = true;
        // Failures here go to a danger notice rather than the Failure property.
        try { Grants = await Api.GrantAsync(ProjectId, new AccessChange(grant.SubjectType, grant.SubjectId, level)); hub.Show(new Notice("Уровень доступа изменён")); }
        catch (Exception error) when (error is not OperationCanceledException) { hub.Show(ChangeFailure(error)); }
        finally { IsChanging = false; }
    }
    public async Task RevokeAsync(AccessGrant grant)
    {
        if (IsBusy) return;
        IsChanging = true;
        try { Grants = await Api.RevokeAsync(ProjectId, grant.SubjectType, grant.SubjectId); hub.Show(new Notice("Доступ отозван")); }
        catch (Exception error) when (error is not OperationCanceledException) { hub.Show(ChangeFailure(error)); }
        finally { IsChanging = false; }
    }
    private static Notice ChangeFailure(Exception error) => new(ProjectsFailures.FailureText(error, "Не удалось изменить доступ. Обновите данные и повторите."), StatusTone.Danger);
    /// <summary>
    /// Replaces grants, candidates, selection and failure directly without API calls; a null
    /// selection becomes empty, and audience, query and the select-all flag are left unchanged.
    /// </summary>
    public void Seed(IReadOnlyList<AccessGrant> grants, AccessCandidates candidates, IReadOnlyList<string>? selected = null, string? failure = null)
    { Grants = grants; Candidates = candidates; this.selected.Clear(); this.selected.AddRange(selected ?? Array.Empty<string>()); Failure = failure; Changed(); }
    private AccessChange ToChange(string id) => new(SubjectType, id, Level);
}
