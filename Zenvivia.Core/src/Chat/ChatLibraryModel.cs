/*
 * Holds the client-side state of a chat list (chats, models, agents per scope, the signed-in user
 * and an error notice) and keeps it in step with remote services. LoadAsync starts every fetch at
 * once and applies each one that succeeds. Rename, delete and masking changes update local state
 * first and roll back if the call fails. Mutations only raise a dirty flag through Set, Touch or
 * the Models setter, and Publish fires Changed once per batch, so each operation mutates and then
 * publishes. A background loop polls chat statuses until it is stopped or the model is disposed.
 */
using System.Collections.Concurrent;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Agents and Masking are optional. Without Agents, agent lists load empty and the agent-chat calls
/// throw InvalidOperationException. Without Masking, SetMaskingAsync fails and rolls back.
/// </summary>
public sealed record ChatLibraryServices(
    IChatsService Chats,
    IModelsService Models,
    Func<CancellationToken, Task<SessionUser>> CurrentUser)
{
    public IAgentsService? Agents { get; init; }
    public IMaskingService? Masking { get; init; }

    /// <summary>
    /// Builds every service over the same ApiClient; CurrentUser is bound to the account service's
    /// CurrentUserAsync method.
    /// </summary>
    public static ChatLibraryServices Over(ApiClient api) => new(
        new ChatsService(api),
        new ModelsService(api),
        new AccountService(api).CurrentUserAsync) { Agents = new AgentsService(api), Masking = new MaskingService(api) };
}

public sealed class MemoryModelPreference(string? modelId = null) : IModelPreferenceStore
{
    private string? value = modelId;
    /// <summary>
    /// An empty stored id is returned as null, so it counts as no preference.
    /// </summary>
    public string? Load() => string.IsNullOrEmpty(value) ? null : value;
    public void Save(string modelId) => value = modelId;
}

public sealed class ChatLibraryModel : IDisposable
{
    public const string NewChatTitle = "Новый чат";
    public const string MaskingSaveFailed = "Не удалось сохранить маскирование";

    private readonly ChatLibraryServices services;
    private readonly IModelPreferenceStore modelPreference;
    private readonly TimeSpan refreshInterval;
    private readonly Func<TimeSpan, CancellationToken, Task> sleep;
    private readonly List<ChatInfo> chats = [];
    /// <summary>
    /// A scope has no entry until its fetch succeeds, and a failed fetch keeps the previous list.
    /// </summary>
    private readonly Dictionary<ChatAgentScope, IReadOnlyList<ChatAgent>> agentsByScope = [];
    private IReadOnlyList<ChatModelOption> models = [];
    private SessionUser? user;
    private bool isLoading;
    private ConversationNotice? notice;
    private string? maskingFailure;
    private string? preferredModelId;
    private CancellationTokenSource? refresher;
    /// <summary>
    /// Each SetMaskingAsync call takes the next number, and only the call holding the latest number
    /// may apply its result or rollback.
    /// </summary>
    private int maskingSaves;
    /// <summary>
    /// Dirty flag set by Set, Touch and the Models setter, and cleared only by Publish.
    /// </summary>
    private bool isChanged;

    public ChatLibraryModel(
        ChatLibraryServices services,
        IModelPreferenceStore? modelPreference = null,
        TimeSpan? refreshInterval = null,
        Func<TimeSpan, CancellationToken, Task>? sleep = null)
    {
        this.services = services;
        this.modelPreference = modelPreference ?? new MemoryModelPreference();
        this.refreshInterval = refreshInterval ?? TimeSpan.FromSeconds(60);
        // Sleep can be replaced to drive the refresh loop without real waiting.
        this.sleep = sleep ?? Task.Delay;
        // The stored preference is read once, at construction.
        preferredModelId = this.modelPreference.Load();
    }

    public event Action? Changed;

    public IReadOnlyList<ChatInfo> Chats => chats;

    public IReadOnlyDictionary<ChatAgentScope, IReadOnlyList<ChatAgent>> AgentsByScope => agentsByScope;

    public IReadOnlyList<ChatAgent> Agents
    {
        get
        {
            // Merges scopes in enum order and keeps the first agent with each Id, compared
            // ordinally. For example, an agent "a" listed in two scopes appears once, taken from
            // the earlier scope. A new list is built on each read.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<ChatAgent>();
            foreach (var scope in Enum.GetValues<ChatAgentScope>())
            foreach (var agent in agentsByScope.GetValueOrDefault(scope, []))
            if (seen.Add(agent.Id)) result.Add(agent);
            return result;
        }
    }

    public IReadOnlyList<ChatModelOption> Models
    {
        get => models;
        private set
        {
            models = value;
            // Marks the model changed on every assignment, without comparing the old and new
            // lists.
            isChanged = true;
        }
    }

    public SessionUser? User
    {
        get => user;
        private set => Set(ref user, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => Set(ref isLoading, value);
    }

    public ConversationNotice? Notice
    {
        get => notice;
        private set => Set(ref notice, value);
    }

    public string? MaskingFailure
    {
        get => maskingFailure;
        private set => Set(ref maskingFailure, value);
    }

    public string? PreferredModelId
    {
        get => preferredModelId;
        private set => Set(ref preferredModelId, value);
    }

    public IReadOnlyList<ChatModelOption> ChatModels
    {
        get
        {
            var result = new List<ChatModelOption>();
            result.AddRange(models.Where(model => model.Kind == ChatModelKind.Chat));
            return result;
        }
    }

    public string? DefaultModelId
    {
        get
        {
            // Uses the preferred id while it is still a chat model, else the first IsAuto model,
            // else the first chat model, else null. For example, with preferred "x" gone and
            // models [m1, auto], the result is auto's id.
            var options = ChatModels;
            if (preferredModelId is { } preferred && options.Any(model => model.Id == preferred))
                return preferred;
            return options.FirstOrDefault(model => model.IsAuto)?.Id ?? options.FirstOrDefault()?.Id;
        }
    }

    /// <summary>
    /// False when no user is loaded. A required setting turns masking on even if the user switched
    /// it off.
    /// </summary>
    public bool IsMaskingEnabled => user is { ChatMaskingEnabled: true } or { MaskingRequired: true };
    public bool CanToggleMasking => user?.CanDisableMasking == true;

    public void RememberModel(string modelId)
    {
        // Ignores ids that are not chat models and repeats of the current choice, so nothing is
        // saved or published for them.
        if (ChatModels.All(model => model.Id != modelId) || preferredModelId == modelId) return;
        PreferredModelId = modelId;
        modelPreference.Save(modelId);
        Publish();
    }

    /// <summary>
    /// Falls back to "auto" when no chat model is known.
    /// </summary>
    public SendContext DefaultContext(ChatInfo? chat = null) => new(DefaultModelId ?? "auto")
    {
        ProjectId = chat?.ProjectId,
        AgentId = chat?.AgentId,
        WorkspaceId = chat?.WorkspaceId,
        IsMaskingEnabled = IsMaskingEnabled,
    };

    public async Task SetMaskingAsync(bool isOn, CancellationToken cancellation = default)
    {
        // Only users allowed to disable masking may change it, and requesting the current value
        // does nothing. The captured snapshot is what a failure restores.
        if (user is not { CanDisableMasking: true } confirmed || confirmed.ChatMaskingEnabled == isOn) return;
        maskingSaves++;
        var save = maskingSaves;
        // Applies the change optimistically so the view updates before the server answers.
        User = confirmed with { ChatMaskingEnabled = isOn };
        MaskingFailure = null;
        Publish();
        try
        {
            // A missing Masking service throws inside the try, so it is handled like a failed
            // save.
            var settings = await (services.Masking ?? throw ApiException.Malformed()).SetChatMaskingAsync(
                isOn,
                cancellation);
            // A newer call started during the await, so this stale result is dropped.
            if (save != maskingSaves) return;
            // The settings the server applied replace the optimistic value.
            if (user is not null) User = settings.AppliedTo(user);
        }
        catch (Exception)
        {
            // The catch also takes cancellation, which rolls back and shows the failure text.
            if (save != maskingSaves) return;
            User = confirmed;
            MaskingFailure = MaskingSaveFailed;
        }

        Publish();
    }

    public void DismissNotice()
    {
        Notice = null;
        Publish();
    }

    public void Dispose() => StopAutoRefresh();

    private void Set<T>(ref T field, T value)
    {
        // Uses the type's default equality, so assigning an equal value leaves the dirty flag
        // alone.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        isChanged = true;
    }

    private void Touch() => isChanged = true;

    private void Publish()
    {
        if (!isChanged) return;
        // The flag is cleared before invoking, so a handler that mutates and publishes starts a
        // fresh cycle.
        isChanged = false;
        Changed?.Invoke();
    }

    private void ReplaceChats(IReadOnlyList<ChatInfo> value)
    {
        chats.Clear();
        chats.AddRange(value);
        Touch();
    }

    public async Task LoadAsync(CancellationToken cancellation = default)
    {
        // isLoading guards against overlapping loads; a second call returns at once.
        if (isLoading) return;
        IsLoading = true;
        Notice = null;
        Publish();
        try
        {
            // All fetches start before any is awaited, so they run concurrently. Attempt turns
            // each error into a value, so one failure cannot stop the others.
            var loadingUser = Attempt(() => services.CurrentUser(cancellation));
            var loadingChats = Attempt(() => services.Chats.ListAsync(cancellation));
            var loadingModels = Attempt(() => services.Models.ListAsync(cancellation));
            var loadingAgents = Enum.GetValues<ChatAgentScope>().Select(scope =>
                    (scope, Attempt(() => AgentsAsync(scope, cancellation))))
                .ToList();
            var failures = new List<Exception>();
            var (loadedUser, claimError) = await loadingUser;
            if (claimError is null) User = loadedUser!;
            else failures.Add(claimError);
            var (loadedChats, chatsError) = await loadingChats;
            if (chatsError is null) ReplaceChats(loadedChats!);
            else failures.Add(chatsError);
            var (loadedModels, modelsError) = await loadingModels;
            if (modelsError is null) Models = loadedModels!;
            else failures.Add(modelsError);
            // Agent failures are not added to failures, so they never produce a notice.
            foreach (var (scope, agents) in loadingAgents)
            {
                var (loadedAgents, error) = await agents;
                if (error is null && loadedAgents is not null)
                {
                    agentsByScope[scope] = loadedAgents;
                    Touch();
                }
            }

            Report(failures);
        }
        finally
        {
            // Runs even if a Changed handler throws, so IsLoading never stays stuck at true.
            IsLoading = false;
            Publish();
        }
    }

    public async Task RefreshChatsAsync(CancellationToken cancellation = default)
    {
        var (value, error) = await Attempt(() => services.Chats.ListAsync(cancellation));
        // On error the current list is kept and a notice is set.
        if (error is null) ReplaceChats(value!);
        else Report([error]);
        Publish();
    }

    public async Task RefreshStatusesAsync(CancellationToken cancellation = default)
    {
        // Ids are captured before the await. The loop matches statuses by Id, because the list can
        // change while the request runs.
        var ids = chats.Select(chat => chat.Id).ToList();
        if (ids.Count == 0) return;
        var (statuses, error) = await Attempt(() => services.Chats.StatusesAsync(ids, cancellation));
        // Status errors are silent, so periodic polling never replaces the notice.
        if (error is not null || statuses is null) return;
        for (var i = 0; i < chats.Count; i++)
        {
            if (statuses.TryGetValue(chats[i].Id, out var status) && chats[i].Status != status)
            {
                chats[i] = chats[i] with { Status = status };
                Touch();
            }
        }

        Publish();
    }

    public void StartAutoRefresh()
    {
        // Calling this again while a loop is running does nothing.
        if (refresher is not null) return;
        refresher = new CancellationTokenSource();
        // Fire and forget. Task.Yield makes the loop give control back to the caller before its
        // first sleep.
        _ = AutoRefreshAsync(refresher.Token);
    }

    public void StopAutoRefresh()
    {
        refresher?.Cancel();
        refresher = null;
    }

    private async Task AutoRefreshAsync(CancellationToken cancellation)
    {
        await Task.Yield();
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Any exception from sleep, including cancellation during the wait, ends the loop.
                await sleep(refreshInterval, cancellation);
            }
            catch (Exception)
            {
                break;
            }

            // Covers a sleep that returns normally after cancellation was requested.
            if (cancellation.IsCancellationRequested) return;
            await RefreshStatusesAsync(cancellation);
        }
    }

    public Task HandleAsync(ConversationSignal signal, CancellationToken cancellation = default)
        => RefreshChatsAsync(cancellation);

    private async Task<IReadOnlyList<ChatAgent>> AgentsAsync(ChatAgentScope scope, CancellationToken cancellation)
    {
        var service = services.Agents;
        // Yields an empty list without an agents service, so LoadAsync stores empty scopes instead
        // of failing.
        return service is null ? [] : await service.ListAsync(scope, cancellation);
    }

    public string NewChatId() => TurnRequest.NewIdentifier();

    public Task<ChatInfo> NewAgentChatAsync(string agentId, CancellationToken cancellation = default)
        => AgentsService().CreateChatAsync(agentId, NewChatTitle, cancellation);

    public Task<IReadOnlyList<ChatInfo>> ChatsOfAgentAsync(
        string agentId,
        CancellationToken cancellation = default)
        => AgentsService().ChatsAsync(agentId, page: 1, cancellation: cancellation);

    private IAgentsService AgentsService()
        => services.Agents ?? throw new InvalidOperationException("Сервис агентов не задан.");

    public async Task RenameAsync(string chatId, string title, CancellationToken cancellation = default)
    {
        // The title is trimmed first, so " B " is stored as "B". A blank title, an unknown id or
        // an unchanged title does nothing.
        var name = title.Trim();
        var index = chats.FindIndex(chat => chat.Id == chatId);
        if (name.Length == 0 || index < 0) return;
        var previous = chats[index].Title;
        if (previous == name) return;
        chats[index] = chats[index] with { Title = name };
        Touch();
        Publish();
        var (_, error) = await Attempt(async () =>
        {
            await services.Chats.RenameAsync(chatId, name, cancellation);
            return true;
        });
        if (error is null) return;
        // The chat is looked up again by Id, since a refresh may have moved or removed it during
        // the await.
        index = chats.FindIndex(chat => chat.Id == chatId);
        if (index >= 0)
        {
            chats[index] = chats[index] with { Title = previous };
            Touch();
        }

        Report([error]);
        Publish();
    }

    public async Task DeleteAsync(string chatId, CancellationToken cancellation = default)
    {
        var index = chats.FindIndex(chat => chat.Id == chatId);
        if (index < 0) return;
        var removed = chats[index];
        chats.RemoveAt(index);
        Touch();
        Publish();
        var (_, error) = await Attempt(async () =>
        {
            await services.Chats.DeleteAsync(chatId, cancellation);
            return true;
        });
        if (error is null) return;
        // Reinserts only if a refresh has not already brought the chat back. The old index is
        // clamped, so a chat removed at index 5 from a list now holding 3 goes to position 3, the
        // end.
        if (chats.All(chat => chat.Id != chatId))
        {
            chats.Insert(Math.Min(index, chats.Count), removed);
            Touch();
        }

        Report([error]);
        Publish();
    }

    public async Task TogglePinAsync(string chatId, CancellationToken cancellation = default)
    {
        // Not optimistic. The returned pin state is applied only after the call succeeds, and then
        // the full list is reloaded.
        var (isPinned, error) = await Attempt(() => services.Chats.TogglePinAsync(chatId, cancellation));
        if (error is not null)
        {
            Report([error]);
            Publish();
            return;
        }

        var index = chats.FindIndex(chat => chat.Id == chatId);
        if (index >= 0)
        {
            chats[index] = chats[index] with { IsPinned = isPinned };
            Touch();
        }

        Publish();
        await RefreshChatsAsync(cancellation);
    }

    public async Task MarkViewedAsync(string chatId, CancellationToken cancellation = default)
    {
        var (status, error) = await Attempt(() => services.Chats.MarkViewedAsync(chatId, cancellation));
        var index = chats.FindIndex(chat => chat.Id == chatId);
        // Errors, a null status or a chat that disappeared during the await leave the list
        // untouched and publish nothing.
        if (error is not null || status is null || index < 0) return;
        chats[index] = chats[index] with { Status = status };
        Touch();
        Publish();
    }

    private static async Task<(T? Value, Exception? Error)> Attempt<T>(Func<Task<T>> operation)
    {
        try
        {
            // Catches every exception, including cancellation, and returns the type's default
            // value. Report filters out cancellations.
            return (await operation(), null);
        }
        catch (Exception error)
        {
            return (default, error);
        }
    }

    private void Report(IReadOnlyList<Exception> failures)
    {
        var meaningful = failures.Where(error => error is not OperationCanceledException).ToList();
        // A sign-out error wins over the others. For example, [timeout, signed out] shows the
        // sign-out. Only Notice is set, so the caller must Publish, and an empty or cancelled-only
        // list leaves the existing notice in place.
        var shown = meaningful.FirstOrDefault(failure => failure is SignedOutException) ?? meaningful.FirstOrDefault();
        if (shown is not null)
            Notice = ConversationNotice.Describing(shown);
    }
}
