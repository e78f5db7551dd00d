/*
 * Builds the state behind a workflow scenario's access panel: who holds access, who can still be
 * added, and the actions that change that. LoadAsync fills ScenarioName, CanManage,
 * PublishedVersion and View, and the change methods check these before they send anything. A
 * successful level change, revocation or addition replaces View with the ObjectAccess the access
 * service returns and then calls the optional onChanged callback. The list therefore shows the
 * server's answer rather than a local edit. Operators and GrantedAgents split the same grant list,
 * and the owner is added in front of Operators as a row without a level. Failures become
 * user-facing text, looked up first by the server's error code and then by HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Запись доступа, готовая к показу: владелец — отдельно, у него нет ролей.
/// </summary>
internal sealed record AccessOperator(
    AccessSubjectKind SubjectKind, string SubjectId, string Name, string? Caption, AccessLevel? Level)
{
    /// <summary>
    /// The subject kind is part of the id, so a user and a team that share a SubjectId stay
    /// distinct. StartAdd collects these ids into GrantedOperators.
    /// </summary>
    public string Id => $"{RawEnum.Raw(SubjectKind)}:{SubjectId}";
}

/// <summary>Запись доступа агента к сценарию, готовая для диалога отзыва.</summary>
internal sealed record AccessRevokeTarget(AccessSubjectKind SubjectKind, string SubjectId, string Name)
{
    /// <summary>
    /// Uses the same kind-and-id format as AccessOperator.Id.
    /// </summary>
    public string Id => $"{RawEnum.Raw(SubjectKind)}:{SubjectId}";
}

/// <summary>Доступ к сценарию: кому назначен, добавление получателя и отзыв.</summary>
internal sealed partial class ScenarioAccessModel : Model
{
    /// <summary>Уровни для сценария, от слабого к сильному: запуск выше просмотра, редактирование выше запуска.</summary>
    public static readonly IReadOnlyList<(AccessLevel Level, string Title)> Levels =
    [
        (AccessLevel.Reader, "Запуск"),
        (AccessLevel.Editor, "Редактирование")
    ];

    /// <summary>
    /// Message checks this table first, so a known error code wins over any status mapping.
    /// </summary>
    private static readonly Dictionary<string, string> ErrorByCode = new()
    {
        ["WORKFLOW_NOT_PUBLISHED"] = "Сначала опубликуйте версию Workflow.",
        ["AGENT_OWNER_NO_ACCESS"] = "У владельца агента нет доступа к сценарию."
    };

    /// <summary>
    /// Used when the code is missing or not in ErrorByCode; any other status falls through to the
    /// generic failure text.
    /// </summary>
    private static readonly Dictionary<int, string> ErrorByStatus = new()
    {
        [400] = "Такой доступ выдать нельзя: владельцу он не нужен, а получатель должен быть из вашей компании.",
        [403] = "Доступом к сценарию управляют его владелец и редакторы.",
        [404] = "Сценарий или получатель не найдены. Обновите страницу."
    };

    private readonly CustomizationContext context;
    private readonly Action? onChanged;
    private string query = "";
    /// <summary>
    /// LoadAsync treats a null Value as "nothing loaded yet" when it decides whether to show the
    /// loading state and whether a failure should replace the view.
    /// </summary>
    private Loadable<ObjectAccess> view;
    private AccessCandidates candidates;
    private IReadOnlyList<ResourceOption> agents;
    private string scenarioName;
    private bool canManage;
    /// <summary>
    /// Null means no published version; AgentCaption reads this.
    /// </summary>
    private int? publishedVersion;
    private bool isArchived;
    /// <summary>
    /// Set only for the duration of ChangeAsync. While it is set, ChangeLevelAsync and
    /// ConfirmRevokeAsync return at once, so two changes never overlap.
    /// </summary>
    private bool isChanging;
    private ScenarioAccessAddModel? addForm;
    /// <summary>
    /// Holds the target of the open revoke dialog. ConfirmRevokeAsync clears it even after a failed
    /// request, because ChangeAsync catches the error.
    /// </summary>
    private AccessRevokeTarget? revoking;

    public ScenarioAccessModel(string scenarioId, CustomizationContext context, Action? onChanged = null)
    {
        this.context = context;
        this.onChanged = onChanged;
        candidates = new AccessCandidates();
        agents = [];
        scenarioName = "";
        ScenarioId = scenarioId;
    }

    public string ScenarioId { get; }

    public string Query
    {
        get => query;
        set => Set(ref query, value);
    }

    public Loadable<ObjectAccess> View
    {
        get => view;
        private set => Set(ref view, value);
    }

    /// <summary>Кого можно добавить: пользователи, команды и компания, с составом команд.</summary>
    public AccessCandidates Candidates
    {
        get => candidates;
        private set => Set(ref candidates, value);
    }

    /// <summary>Все агенты компании (для выбора при выдаче); видимые с доступом — <see cref="GrantedAgents"/>.</summary>
    public IReadOnlyList<ResourceOption> Agents
    {
        get => agents;
        private set => Set(ref agents, value);
    }

    public string ScenarioName
    {
        get => scenarioName;
        private set => Set(ref scenarioName, value);
    }

    public bool CanManage
    {
        get => canManage;
        private set => Set(ref canManage, value);
    }

    public int? PublishedVersion
    {
        get => publishedVersion;
        private set => Set(ref publishedVersion, value);
    }

    public bool IsArchived
    {
        get => isArchived;
        private set => Set(ref isArchived, value);
    }

    public bool IsChanging
    {
        get => isChanging;
        private set => Set(ref isChanging, value);
    }

    public ScenarioAccessAddModel? AddForm
    {
        get => addForm;
        set => Set(ref addForm, value);
    }

    public AccessRevokeTarget? Revoking
    {
        get => revoking;
        set => Set(ref revoking, value);
    }

    /// <summary>Все доступы пользователей и команд: владелец первым отдельной строкой без ролей.</summary>
    public IReadOnlyList<AccessOperator> Operators
    {
        get
        {
            var access = View.Value;
            if (access is null)
            {
                return [];
            }
            // Maps user ids to emails for user captions. TryAdd keeps the first email if
            // Candidates lists a user twice, where Add would throw.
            var emails = new Dictionary<string, string>();
            foreach (var candidate in Candidates.Users)
            {
                emails.TryAdd(candidate.Id, candidate.Email);
            }
            var result = new List<AccessOperator>();
            // The owner row gets a null Level. ChangeLevelAsync returns early for a null level, so
            // the owner's row cannot have its level changed.
            if (access.Owner is { } owner)
            {
                result.Add(new AccessOperator(AccessSubjectKind.User, owner.Id, owner.Name, null, null));
            }
            // Agent grants are left out here and listed by GrantedAgents instead. A user's caption
            // is null when that user is not among the candidates, which is the case when
            // candidates were never loaded.
            result.AddRange(access.Grants
                .Where(grant => grant.SubjectKind != AccessSubjectKind.Agent)
                .Select(grant => new AccessOperator(
                    grant.SubjectKind,
                    grant.SubjectId,
                    grant.Label,
                    grant.SubjectKind switch
                    {
                        AccessSubjectKind.User => emails.GetValueOrDefault(grant.SubjectId),
                        AccessSubjectKind.Company => "Команда",
                        AccessSubjectKind.Organization => "Вся компания",
                        _ => null
                    },
                    grant.Level)));
            return result;
        }
    }

    /// <summary>Агенты компании: выбираются с доступом, отзываются кнопкой в списке.</summary>
    public IReadOnlyList<AccessGrant> GrantedAgents =>
        View.Value?.Grants.Where(grant => grant.SubjectKind == AccessSubjectKind.Agent).ToList() ?? [];

    /// <summary>
    /// Matches against the name and the caption together, so typing part of an email or "Команда"
    /// also finds rows.
    /// </summary>
    public IReadOnlyList<AccessOperator> VisibleOperators =>
        Operators.Where(item => Format.MatchesQuery(Query, $"{item.Name} {item.Caption}")).ToList();

    public IReadOnlyList<AccessGrant> VisibleAgents =>
        GrantedAgents.Where(agent => Format.MatchesQuery(Query, agent.Label)).ToList();

    /// <summary>Что даётся агенту: всегда опубликованная версия, без выбора и предупреждения расхождения.</summary>
    public string AgentCaption =>
        PublishedVersion is { } version ? $"Выдана опубликованная версия v{version}" : "Нет действующей опубликованной версии";

    /// <summary>
    /// Example: an error whose detail code is "WORKFLOW_NOT_PUBLISHED" gives the publish hint
    /// whatever its status. A 404 without a known code gives the not-found text, and a 500 gives
    /// the generic text.
    /// </summary>
    public static string Message(Exception error)
    {
        var detail = ServiceErrors.ServerDetail(error);
        if (Json.Str(Json.At(detail, "code")) is { } code && ErrorByCode.TryGetValue(code, out var message))
        {
            return message;
        }
        return ServiceErrors.ServerError(error)?.Status is { } status && ErrorByStatus.TryGetValue(status, out var statusMessage)
            ? statusMessage
            : "Не удалось изменить доступ.";
    }

    /// <summary>
    /// The candidate and agent requests start before the access list is awaited, so all three run
    /// at once. Candidates and agents are only requested when canManage is true.
    /// </summary>
    public async System.Threading.Tasks.Task LoadAsync(WorkflowScenario scenario, int? publishedVersion, bool canManage)
    {
        ScenarioName = scenario.Name;
        PublishedVersion = publishedVersion;
        CanManage = canManage;
        IsArchived = scenario.Status == "archived";
        if (IsArchived)
        {
            // Для архивного места и состава команд не запрашиваются: все управляющие действия скрыты.
            View = Loadable<ObjectAccess>.Loaded(new ObjectAccess { Name = scenario.Name, CanManage = false });
            return;
        }
        if (View.Value is null)
        {
            // Полная перезагрузка показывает «Загрузка…» только при первом посещении: переход назад по
            // истории с сохранёнными данными обновляет их без мигания.
            View = Loadable<ObjectAccess>.Loading;
        }
        var access = context.Services.Access;
        // Without manage rights these are already-completed null tasks, so the awaits at the end
        // keep the current lists.
        var loadedCandidates = canManage
            ? Quiet(() => access.CandidatesAsync(AccessResource.WorkflowScenario, ScenarioId))
            : System.Threading.Tasks.Task.FromResult<AccessCandidates?>(null);
        var loadedAgents = canManage
            ? Quiet(() => context.Services.Workflows.AgentsAsync())
            : System.Threading.Tasks.Task.FromResult<IReadOnlyList<ResourceOption>?>(null);
        try
        {
            var value = await access.AccessAsync(AccessResource.WorkflowScenario, ScenarioId);
            View = Loadable<ObjectAccess>.Loaded(value);
        }
        catch (Exception error)
        {
            // A failed refresh keeps data that was already shown. The error text replaces the view
            // only when nothing has loaded yet, and a cancellation changes nothing.
            if (!ServiceErrors.IsCancellation(error) && View.Value is null)
            {
                View = Loadable<ObjectAccess>.Failed(Message(error));
            }
        }
        // Перечисления не блокируют список доступов: их недохват не мешает добавить остальных.
        Candidates = await loadedCandidates ?? Candidates;
        Agents = await loadedAgents ?? Agents;
    }

    /// <summary>
    /// Turns every exception, cancellation included, into null. The class constraint lets null
    /// serve as the failure marker for callers.
    /// </summary>
    private static async System.Threading.Tasks.Task<T?> Quiet<T>(Func<System.Threading.Tasks.Task<T>> request)
        where T : class
    {
        try
        {
            return await request();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: a Reader row moved to Editor sends GrantAsync with the new level for the same
    /// subject. Choosing the level the row already has sends nothing.
    /// </summary>
    public async System.Threading.Tasks.Task ChangeLevelAsync(AccessOperator target, AccessLevel level)
    {
        if (!CanManage || IsChanging || target.Level is null || target.Level == level)
        {
            return;
        }
        await ChangeAsync(() => context.Services.Access.GrantAsync(
            new AccessChange(target.SubjectKind, target.SubjectId, level), AccessResource.WorkflowScenario, ScenarioId));
    }

    /// <summary>Текст диалога отзыва доступа.</summary>
    public string RevokeMessage(AccessRevokeTarget target) => target.SubjectKind == AccessSubjectKind.Agent
        ? $"Агент «{target.Name}» потеряет доступ к сценарию «{ScenarioName}». Новые запуски будут закрыты. Уже идущие продолжатся до завершения."
        : $"«{target.Name}» потеряет доступ к сценарию «{ScenarioName}».";

    /// <summary>
    /// Revoking is cleared only after ChangeAsync returns, so the dialog keeps its target while the
    /// request runs.
    /// </summary>
    public async System.Threading.Tasks.Task ConfirmRevokeAsync()
    {
        if (Revoking is not { } target || !CanManage || IsChanging)
        {
            return;
        }
        await ChangeAsync(() => context.Services.Access.RevokeAsync(target.SubjectKind, target.SubjectId,
            AccessResource.WorkflowScenario, ScenarioId));
        Revoking = null;
    }

    /// <summary>
    /// On success the returned access replaces View before onChanged runs. On failure a danger
    /// notification is shown and View is left as it was. The finally block resets IsChanging in
    /// both cases.
    /// </summary>
    private async System.Threading.Tasks.Task ChangeAsync(Func<System.Threading.Tasks.Task<ObjectAccess>> request)
    {
        IsChanging = true;
        try
        {
            View = Loadable<ObjectAccess>.Loaded(await request());
            onChanged?.Invoke();
        }
        catch (Exception error)
        {
            if (!ServiceErrors.IsCancellation(error))
            {
                context.Notify(KitTone.Danger, Message(error));
            }
        }
        finally
        {
            IsChanging = false;
        }
    }

    /// <summary>
    /// The form gets the current candidates and agents at the moment it opens. Its callback does
    /// not catch failures from GrantAsync, so they reach whoever invokes the callback, and AddForm
    /// stays open. Only a successful grant updates View, closes the form and calls onChanged.
    /// </summary>
    public void StartAdd(bool agent)
    {
        if (!CanManage)
        {
            return;
        }
        AddForm = new ScenarioAccessAddModel(
            agent ? AccessAddKind.Agent : AccessAddKind.Operator,
            IsPublished,
            Candidates,
            Agents,
            async change =>
            {
                var access = await context.Services.Access.GrantAsync(change, AccessResource.WorkflowScenario, ScenarioId);
                View = Loadable<ObjectAccess>.Loaded(access);
                AddForm = null;
                onChanged?.Invoke();
            })
        {
            // These sets include the owner's id, so the form can mark the owner as well as
            // existing grantees as already having access.
            GrantedOperators = Operators.Select(item => item.Id).ToHashSet(),
            GrantedAgents = GrantedAgents.Select(grant => grant.SubjectId).ToHashSet()
        };
    }
}

/// <summary>
/// Gives the Russian labels for the add dialog's choices. Any kind other than Agent reads
/// "Оператору", and any audience other than People reads "Команды".
/// </summary>
internal static class AccessAddTitles
{
    public static string Title(this AccessAddKind kind) => kind == AccessAddKind.Agent ? "Агенту" : "Оператору";
    public static string Title(this AccessAddAudience audience) => audience == AccessAddAudience.People ? "Пользователи" : "Команды";
}
