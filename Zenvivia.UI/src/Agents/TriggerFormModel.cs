using Zenvivia.Core.Agents;
using Zenvivia.UI.Chat;
using System.Text.Json.Nodes;

namespace Zenvivia.UI.Agents;

/// <summary>The mutable part of one trigger's settings: reading its linked workflow, choosing it and
/// seeing the server's answer. Opened from <see cref="AgentTriggersModel"/>, either for an existing
/// trigger or for a new one. Deciding what a trigger is and checking a draft belong to
/// <see cref="TriggerFormRules"/>.</summary>
internal sealed class TriggerFormModel
{
    private readonly AgentTriggersModel triggers;
    /// <summary>
    /// Bot channels connected during this form's life. Adopted relies on this set.
    /// </summary>
    private readonly HashSet<BotChannel> connectedHere = [];
    private CancellationTokenSource? watcher;
    /// <summary>
    /// The scenario whose fields RunFields holds or is loading; null when no run fields apply.
    /// </summary>
    private string? runFieldsScenario;

    public TriggerFormModel(AgentTriggersModel triggers, AgentTrigger? trigger = null)
    {
        this.triggers = triggers;
        Trigger = trigger;
        // Root has to be set before Values, because the Values setter calls Root.Touch().
        Root = triggers.Root;
        AgentId = triggers.AgentId;
        Workflows = triggers.Workflows;
        // Gives LinkSecondsLeft a base before any link is watched.
        Clock = Root.Now();
        if (trigger is not null) Values = TriggerFormValues.From(trigger);
        else
        {
            // Falls back to Telegram messages when DefaultPair returns nothing.
            var first = TriggerRules.DefaultPair(triggers.List, Root.IsAvailable) ?? (AgentChannel.Telegram, TriggerKind.Message);
            Values = new TriggerFormValues(first.Item1, first.Item2);
        }

        Api = new ApiKeysModel(this);
    }

    /// <summary>The trigger being edited — null while a new one is being created.</summary>
    public AgentTrigger? Trigger { get; }

    /// <summary>Everything the form acts on but does not own.</summary>
    public AgentsContext Root { get; }

    /// <summary>The agent the form works on — the same one as <see cref="AgentTriggersModel.AgentId"/>.</summary>
    public string AgentId { get; }

    /// <summary>The workflows a time trigger can run.</summary>
    public WorkflowsEditor Workflows { get; }

    /// <summary>The agent's HTTP API keys, for the API channel.</summary>
    public ApiKeysModel Api { get; }

    /// <summary>The settings being edited right now; everything in the view reads from this.</summary>
    public TriggerFormValues Values
    {
        get;
        set
        {
            // Captured before the assignment, so ValuesChanged can compare the old and new
            // settings.
            var old = field;
            field = value;
            ValuesChanged(old);
            Root.Touch();
        }
    }

    /// <summary>Saving was attempted — from then on the errors on screen are the complete list.
    /// Cleared by nothing, because the form closes when it succeeds.</summary>
    public bool IsSubmitted
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>Why the server refused the last save, per field where the API says which — that is the
    /// real answer and it outranks anything this side would have said.</summary>
    public TriggerIssue? ServerIssue
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public string? Error
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public bool IsSaving
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public bool IsDeleting
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The confirmation sheet open over the form, if any.</summary>
    public TriggerSheet? Sheet
    {
        get;
        set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The agent's bot connections, loaded only for channels that have a bot.</summary>
    public Loadable<IReadOnlyList<BotConnection>> Bots
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>A recheck of the pairing is going on.</summary>
    public bool IsCheckingOwner
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The last reload of the connections failed; the ones on screen may be out of date.</summary>
    public bool OwnerCheckFailed
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The chosen workflow's run fields, or the reason they could not be read. Stays
    /// <see cref="Loadable{T}.Idle"/> unless a time trigger runs a workflow.</summary>
    public Loadable<IReadOnlyList<WorkflowRunField>> RunFields
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>Where to send a digest — the agent's conversations on its bots. Only read for a time
    /// trigger on Telegram.</summary>
    public Loadable<IReadOnlyList<AgentChat>> Chats
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The field being uploaded at this moment.</summary>
    public string? UploadingField
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The field whose upload failed — drives that one field's message, nothing else's.</summary>
    public string? FailedUploadField
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>What is typed into the token box, of the channel the form is on — BotFather's for
    /// Telegram, @MaxBot's for MAX. A channel with nothing to enter (the API needs no bot) ignores it.</summary>
    public string Token
    {
        get;
        set
        {
            field = value;
            Root.Touch();
        }
    } = "";

    public string? BotError
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public bool IsConnecting
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public bool IsDisconnecting
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>Saving group behaviour.</summary>
    public bool IsUpdatingBot
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>Which peer's «Отвязать» is going on, or <c>null</c>.</summary>
    public long? RevokingPeer
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>The last issued link, <c>null</c> until one is asked for.</summary>
    public IssuedLink? Link
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public string? PairingError
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    public bool IsRequestingLink
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    /// <summary>Refreshed once a second while the link is watched; <see cref="LinkSecondsLeft"/> counts from it.</summary>
    public DateTimeOffset Clock
    {
        get;
        private set
        {
            field = value;
            Root.Touch();
        }
    }

    private AgentsServices Services => Root.Services;

    /// <summary>The agent being set up — null before it has loaded.</summary>
    public Agent? Agent => triggers.Owner.Agent;

    /// <summary>Whether the agent may use HTTP API keys at all.</summary>
    public bool ApiKeysAllowed => triggers.Owner.ApiKeysAllowed;

    /// <summary>Every trigger the agent has, for the duplicate rules.</summary>
    public IReadOnlyList<AgentTrigger> List => triggers.List;

    /// <summary>Whether this trigger fires by a schedule rather than by a message.</summary>
    public bool IsTimed => TriggerKinds.IsTimed(Values.Kind);

    /// <summary>The bot channel the chosen connection lives on; <c>null</c> where nothing is needed.</summary>
    public BotChannel? BotChannel => AgentChannels.Bot(Values.Channel);

    /// <summary>When this form, opened for a new trigger, has connected a bot for its channel, the
    /// channel's existing message trigger is edited rather than a second one created.</summary>
    private AgentTrigger? Adopted => Trigger is null && !IsTimed && BotChannel is { } bot && connectedHere.Contains(bot)
        ? List.FirstOrDefault(item => item.Channel == Values.Channel && item.Kind == TriggerKind.Message)
        : null;

    /// <summary>The trigger being changed — the one opened, or the one a connection adopted.</summary>
    public AgentTrigger? Editing => Trigger ?? Adopted;

    /// <summary>«Настройки триггера» when there is one being edited, «Новый триггер» otherwise.</summary>
    public string Title => Editing is not null ? "Настройки триггера" : "Новый триггер";

    public bool IsBusy => IsSaving || IsDeleting;

    /// <summary>The connection for <see cref="BotChannel"/>: the bot and its peers.</summary>
    public BotConnection? Connection => BotChannel is { } channel
        ? Bots.Value?.FirstOrDefault(connection => connection.Bot.Channel == channel)
        : null;

    /// <summary>
    /// A bot whose status is Invalid counts as not connected.
    /// </summary>
    public bool IsBotConnected => Connection is { } connection && connection.Bot.Status != BotStatus.Error;

    public bool IsChannelAvailable(AgentChannel channel) => Root.IsAvailable(channel);

    public bool CanChoose(AgentChannel channel) => IsChannelAvailable(channel) &&
        TriggerRules.Kinds(channel).Any(kind => TriggerRules.CanCreate(List, channel, kind));

    /// <summary>Whether this kind can still be created on the chosen channel.</summary>
    public bool CanChoose(TriggerKind kind) => TriggerRules.CanCreate(List, Values.Channel, kind);

    /// <summary>Why things cannot be paired right now, or what has changed the choice — one line each.</summary>
    public IReadOnlyList<string> PairNotes
    {
        get
        {
            var result = new List<string>();
            // At most 20 timed triggers in total; at 20 or more the note appears.
            if (IsTimed && TriggerRules.TimedCount(List) >= TriggerLimits.MaxTimed)
                result.Add(TriggerCopy.TimedLimit);
            if (TriggerRules.HasMessageTrigger(List, Values.Channel))
                result.Add("Обычный триггер канала «" + ChannelCopy.Title(Values.Channel) + "» уже есть — второй создать нельзя.");
            if (Values.Channel == AgentChannel.Api)
                result.Add("В канале API запуска по времени пока нет.");
            // Lists every channel the server has switched off, not just the chosen one.
            var off = Enum.GetValues<AgentChannel>().Where(channel => !IsChannelAvailable(channel)).ToList();
            if (off.Count > 0)
                result.Add("Выключены на сервере: " + string.Join(", ", off.Select(ChannelCopy.Title)) + ".");
            return result;
        }
    }

    /// <summary>What the local rules find wrong with the draft as it stands.</summary>
    private TriggerIssue? LocalIssue => TriggerFormRules.Issue(Values, List, Editing is not null,
        BotChannel is null || Bots.Value is null || IsBotConnected, RunFields.Value);

    /// <summary>The server's refusal, or — once saving was attempted — what the local rules find.
    /// Nothing is shown before that.</summary>
    public TriggerIssue? Issue => ServerIssue ?? (IsSubmitted ? LocalIssue : null);

    /// <summary>The one field's own message, when that is what is wrong with it.</summary>
    public string? Message(TriggerField field, string? fieldName = null) =>
        Issue is { } issue && issue.Field == field && issue.FieldName == fieldName ? issue.Message : null;

    public Task LoadAsync()
    {
        // All loaders start together, and each returns early when it does not apply to the current
        // settings.
        Task[] work = [LoadBotsAsync(), LoadRunFieldsAsync(), LoadChatsAsync(), LoadApiAsync(), Workflows.LoadAsync()];
        return Task.WhenAll(work);
    }

    /// <summary>Read only for the API channel, the one where keys are used.</summary>
    private async Task LoadApiAsync()
    {
        if (Values.Channel == AgentChannel.Api) await Api.LoadAsync();
    }

    public async Task LoadBotsAsync(bool force = false)
    {
        // Only channels with a bot load connections, and an existing list is reused unless forced.
        if (BotChannel is null || (!force && Bots.Value is not null)) return;
        // A forced reload keeps the current list on screen rather than going back to Loading.
        if (Bots.Value is null) Bots = Loadable<IReadOnlyList<BotConnection>>.Loading;
        try
        {
            Bots = Loadable<IReadOnlyList<BotConnection>>.Loaded(await Services.Agents.BotsAsync(AgentId));
            OwnerCheckFailed = false;
        }
        catch (Exception)
        {
            // A recheck that fails keeps the connections already on screen; only a first load has
            // nothing to show.
            if (Bots.Value is null) Bots = Loadable<IReadOnlyList<BotConnection>>.Failed("Не удалось проверить подключение бота.");
            // Set on any failure, a first load included.
            OwnerCheckFailed = true;
        }
        // Once an owner is paired the link has done its job, so it is dropped.
        if (Connection?.Owner is not null) Link = null;
    }

    /// <summary>The workflow's fields, for a time trigger that runs one. Not read again for the same
    /// scenario unless forced or the last attempt failed.</summary>
    public async Task LoadRunFieldsAsync(bool force = false)
    {
        if (!IsTimed || Values.ScenarioId is not { } scenario || !Values.IsWorkflow)
        {
            runFieldsScenario = null;
            RunFields = Loadable<IReadOnlyList<WorkflowRunField>>.Idle;
            return;
        }

        // An earlier failure is always retried. A successful or pending read for the same scenario
        // is not repeated unless forced.
        if (!force && runFieldsScenario == scenario && RunFields.Error is null) return;
        // Recorded before the await, so a later call for another scenario takes over. The result
        // of this call is then dropped on return.
        runFieldsScenario = scenario;
        RunFields = Loadable<IReadOnlyList<WorkflowRunField>>.Loading;
        try
        {
            var fields = await Services.Directory.WorkflowRunFieldsAsync(scenario);
            // A stale answer is discarded here. That covers a switch to another scenario, and the
            // reset to null when the form stops running a workflow.
            if (runFieldsScenario == scenario) RunFields = Loadable<IReadOnlyList<WorkflowRunField>>.Loaded(fields);
        }
        catch (Exception)
        {
            // Kept only against the scenario still being asked about.
            if (runFieldsScenario == scenario)
                RunFields = Loadable<IReadOnlyList<WorkflowRunField>>.Failed("Не удалось загрузить поля запуска воркфлоу.");
        }
    }

    /// <summary>Telegram only — the other channels must not have a list loaded for a choice they never
    /// see. A failed read leaves an empty list.</summary>
    private async Task LoadChatsAsync()
    {
        // Loaded at most once per form. A failed read is turned into an empty list, which also
        // keeps it from being retried.
        if (!IsTimed || Values.Channel != AgentChannel.Web || Chats.Value is not null) return;
        Chats = Loadable<IReadOnlyList<AgentChat>>.Loading;
        try { Chats = Loadable<IReadOnlyList<AgentChat>>.Loaded(await Services.Agents.ChatsAsync(AgentId)); }
        catch (Exception) { Chats = Loadable<IReadOnlyList<AgentChat>>.Loaded([]); }
    }

    private void ValuesChanged(TriggerFormValues? old)
    {
        var values = Values;
        // The first assignment, from the constructor, has no old value, so it neither clears
        // errors nor starts any loads. Setting an equal record does nothing either.
        if (old is null || old == values) return;
        // Any edit clears the server's refusal, which would otherwise outrank the local rules
        // until the next save.
        ServerIssue = null;
        Error = null;
        // Only these four settings change what has to be loaded. A name or a field value changing
        // never starts a reload, and each loader decides for itself whether it still applies.
        if (old.Channel != values.Channel || old.Kind != values.Kind ||
            old.IsWorkflow != values.IsWorkflow || old.ScenarioId != values.ScenarioId) _ = LoadAsync();
    }

    public void SetChannel(AgentChannel channel)
    {
        var kinds = TriggerRules.Kinds(channel);
        // The current kind stays where it can still be created on the new channel; otherwise the first
        // one that can, or the channel's first kind.
        var kind = TriggerRules.CanCreate(List, channel, Values.Kind)
            ? Values.Kind
            : kinds.Cast<TriggerKind?>().FirstOrDefault(item => TriggerRules.CanCreate(List, channel, item!.Value)) ?? kinds[0];
        // A chat or peer chosen on the old channel means nothing on the new one, so both are
        // cleared.
        Values = Values with { Channel = channel, Kind = kind, ChatId = null, PeerId = null };
    }

    /// <summary>A different workflow brings its own fields, so the old values cannot be reused.</summary>
    public void SetScenario(string id) => Values = Values with { ScenarioId = id, FieldValues = JsonFields.Empty };

    public async Task SaveAsync()
    {
        if (IsBusy) return;
        // Stays set even when the local check below stops the save, so the local issue then shows
        // on screen.
        IsSubmitted = true;
        // The local rules are checked ahead of the trip to the server.
        if (LocalIssue is not null) return;
        Error = null;
        ServerIssue = null;
        IsSaving = true;
        try
        {
            // An adopted trigger is updated the same way as an opened one.
            if (Editing is { } editing)
            {
                var values = TriggerFormRules.UpdateForm(editing, Values, RunFields.Value);
                // When nothing has changed no request is sent, but the form still reports success
                // and closes.
                if (values.Count > 0) await Services.Agents.UpdateTriggerAsync(AgentId, editing.Id, values);
            }
            else await Services.Agents.CreateTriggerAsync(AgentId, TriggerFormRules.CreateForm(Values, RunFields.Value));
            // Read before ChannelsChangedAsync refreshes List, so a trigger created here still
            // reads as new.
            Root.Notify(Editing is null ? "Триггер создан" : "Триггер сохранён", AgentTone.Success);
            await triggers.ChannelsChangedAsync();
            triggers.CloseForm();
        }
        catch (Exception failure)
        {
            // Exactly one of ServerIssue and Error ends up set: a refusal the server explained
            // becomes a field issue, and anything else becomes a general error.
            ServerIssue = ServerRefusal.From(failure) is { } refusal ? TriggerFormRules.Issue(refusal) : null;
            if (ServerIssue is null) Error = AgentFormat.Message(failure, "Не удалось сохранить триггер");
        }
        finally { IsSaving = false; }
    }

    public async Task DeleteAsync()
    {
        // Only an opened or adopted trigger can be deleted.
        if (Editing is not { } triggerOpened || IsBusy) return;
        IsDeleting = true;
        try
        {
            await Services.Agents.DeleteTriggerAsync(AgentId, triggerOpened.Id);
            Sheet = null;
            Root.Notify("Триггер удалён", AgentTone.Success);
            await triggers.ChannelsChangedAsync();
            triggers.CloseForm();
        }
        catch (Exception failure) { Sheet = null; Root.Notify(AgentFormat.Message(failure, "Не удалось удалить триггер"), AgentTone.Danger); }
        finally { IsDeleting = false; }
    }

    public string DeleteMessage
    {
        get
        {
            var label = Values.Name.Trim();
            // An empty or blank name falls back to the channel and kind label.
            return $"Удалить триггер «{(label.Length == 0 ? TriggerRules.PairLabel(Values.Channel, Values.Kind) : label)}»? Его настройки и расписание будут потеряны.";
        }
    }

    /// <summary>One field's value — <c>null</c> clears it.</summary>
    public void SetField(string name, JsonNode? value) => Values = Values with { FieldValues = Values.FieldValues.With(name, value) };

    public JsonNode? FieldValue(WorkflowRunField field) => TriggerFormRules.FieldValue(field, Values.FieldValues);

    public bool IsUploading(WorkflowRunField field) => UploadingField == field.Name;
    public bool UploadFailed(WorkflowRunField field) => FailedUploadField == field.Name;

    /// <summary>Uploads a file and keeps the reference the server returns under its field.</summary>
    public async Task UploadAsync(WorkflowRunField field, PickedFile file)
    {
        // Only one field's upload state is tracked; starting another upload clears an earlier
        // failure on any field.
        UploadingField = field.Name;
        FailedUploadField = null;
        try
        {
            var bytes = await file.Read();
            var info = await Services.Directory.UploadFileAsync(file.Name, "application/octet-stream", bytes);
            // Goes through Values, so it also clears any server refusal. It does not reload the
            // run fields.
            SetField(field.Name, info);
        }
        catch (Exception) { FailedUploadField = field.Name; }
        finally { UploadingField = null; }
    }

    public async Task PickFileAsync(WorkflowRunField field)
    {
        // A cancelled pick uploads nothing.
        if (await Root.Desktop.PickFileAsync() is { } file) await UploadAsync(field, file);
    }

    /// <summary>Validates and stores the token. The server says why it refuses, so that reason is what
    /// is shown rather than a guess from this side.</summary>
    public async Task ConnectBotAsync()
    {
        var token = Token.Trim();
        if (!IsChannelAvailable(Values.Channel) || BotChannel is not { } channel || token.Length == 0 || IsConnecting) return;
        BotError = null;
        IsConnecting = true;
        try
        {
            var connection = await Services.Agents.ConnectBotAsync(AgentId, channel, token);
            // The token is cleared only on success, so after a refusal it stays in the box to be
            // corrected.
            Token = "";
            Clock = Root.Now();
            // A connect link expires 600 seconds after Clock, i.e. ten minutes. Without a deep
            // link there is nothing to watch, and the loop exits immediately.
            Link = connection.DeepLink is { } url ? new IssuedLink(url, Clock.AddSeconds(600)) : null;
            // Marks the channel so Adopted can pick up its existing message trigger instead of
            // creating a second one.
            connectedHere.Add(channel);
            Root.Notify($"Бот {connection.Bot.Handle} ({AgentChannels.Title(connection.Bot.Channel)}) подключён", AgentTone.Success);
            await BotChangedAsync();
            WatchLink();
        }
        catch (Exception failure) { BotError = AgentFormat.Message(failure, "Не удалось подключить бота"); }
        finally { IsConnecting = false; }
    }

    /// <summary>A connection changing also changes what the channel list shows.</summary>
    private Task BotChangedAsync()
    {
        Task[] work = [LoadBotsAsync(true), triggers.ChannelsChangedAsync()];
        return Task.WhenAll(work);
    }

    public async Task DisconnectBotAsync()
    {
        if (BotChannel is not { } channel || IsDisconnecting) return;
        IsDisconnecting = true;
        try
        {
            await Services.Agents.DisconnectBotAsync(AgentId, channel);
            // A disconnected bot cannot pair anyone, so the link goes too.
            Link = null;
            Sheet = null;
            Root.Notify("Бот отключён", AgentTone.Success);
            await BotChangedAsync();
        }
        catch (Exception) { Sheet = null; Root.Notify("Не удалось отключить бота", AgentTone.Danger); }
        finally { IsDisconnecting = false; }
    }

    public string DisconnectMessage => "Отключить бота " + (Connection?.Bot.Handle ?? "") + " от агента «" + (Agent?.Name ?? "") + "»? " +
        "Триггеры этого канала встанут на паузу, их настройки сохранятся.";

    /// <summary>Saves the group-reply setting and reloads the connections.</summary>
    public async Task SetGroupModeAsync(string mode)
    {
        // Choosing the mode already in force sends nothing.
        if (BotChannel is not { } channel || IsUpdatingBot || Connection?.Bot.GroupReplyMode == mode) return;
        IsUpdatingBot = true;
        try
        {
            await Services.Agents.UpdateBotAsync(AgentId, channel, mode);
            // Only "all" is reported as answering everyone; any other mode is reported as
            // owner-only.
            Root.Notify(mode == "all" ? "В группах бот отвечает всем участникам" : "В группах бот отвечает только владельцу", AgentTone.Success);
            await LoadBotsAsync(true);
        }
        catch (Exception failure) { Root.Notify(AgentFormat.Message(failure, "Не удалось сохранить настройку"), AgentTone.Danger); }
        finally { IsUpdatingBot = false; }
    }

    /// <summary>Takes a peer back. Removing the owner also drops the issued link.</summary>
    public async Task RevokeAsync(ChannelPeer peer)
    {
        if (BotChannel is not { } channel || RevokingPeer is not null) return;
        // One revoke at a time across all peers; the guard above ignores a second one while this
        // runs.
        RevokingPeer = peer.ExternalChatId;
        try
        {
            await Services.Agents.RevokePeerAsync(AgentId, channel, peer.ExternalChatId);
            // With the owner gone, the old link is dropped as well.
            if (peer.Role == PeerRole.Owner) Link = null;
            await LoadBotsAsync(true);
        }
        catch (Exception failure)
        {
            // An owner that could not be revoked is reported in the pairing section, not as a
            // notification.
            if (peer.Role == PeerRole.Owner) PairingError = "Не удалось отвязать владельца";
            else Root.Notify(AgentFormat.Message(failure, "Не удалось отвязать участника"), AgentTone.Danger);
        }
        finally { RevokingPeer = null; }
    }

    /// <summary>Whole seconds left on the link at <see cref="Clock"/>, or 0 without one.</summary>
    public int LinkSecondsLeft => Link?.SecondsLeft(Clock) ?? 0;

    /// <summary>The button stays around after expiry — so the link can be asked for again straight away.</summary>
    public bool IsLinkExpired => Link is not null && LinkSecondsLeft == 0;

    public async Task RequestLinkAsync()
    {
        if (BotChannel is not { } channel || IsRequestingLink) return;
        PairingError = null;
        IsRequestingLink = true;
        try
        {
            var received = await Services.Agents.PairingLinkAsync(AgentId, channel);
            Clock = Root.Now();
            // ExpiresIn counts seconds from now. For example, 300 gives an expiry five minutes
            // after Clock.
            Link = new IssuedLink(received.Url, Clock.AddSeconds(received.ExpiresIn));
            WatchLink();
        }
        catch (Exception failure) { PairingError = AgentFormat.Message(failure, "Не удалось получить ссылку. Попробуйте ещё раз."); }
        finally { IsRequestingLink = false; }
    }

    public async Task CopyLinkAsync()
    {
        // An expired link can be neither copied nor opened.
        if (Link is not { } received || IsLinkExpired) return;
        await Root.Desktop.CopyAsync(received.Url);
        Root.Notify("Ссылка скопирована", AgentTone.Success);
    }

    /// <summary>Opens the link with the platform's own handler.</summary>
    public void OpenLink()
    {
        if (Link is { } received && !IsLinkExpired) Root.Desktop.OpenLink(received.Url);
    }

    /// <summary>Re-reads the connection, so an owner added since it was read shows up and the link is
    /// cleared.</summary>
    public async Task CheckOwnerAsync()
    {
        // Keeps rechecks from overlapping. The watch loop's own reloads do not go through this
        // guard.
        if (IsCheckingOwner) return;
        IsCheckingOwner = true;
        try { await LoadBotsAsync(true); }
        finally { IsCheckingOwner = false; }
    }

    private void WatchLink()
    {
        // Only one watch may tick at a time; issuing a new link ends the previous loop.
        watcher?.Cancel();
        // The loop is handed this source's own token, so a later WatchLink or Stop cancels it even
        // after the field has been replaced.
        var cancellation = watcher = new CancellationTokenSource();
        _ = WatchAsync(cancellation.Token);
    }

    /// <summary>Ticks <see cref="Clock"/> once a second while the owner link is live and rechecks the
    /// connection every fifth second; stops when the link expires, the owner is found or it is cancelled.</summary>
    private async Task WatchAsync(CancellationToken cancellation)
    {
        try
        {
            int ticks = 0;
            // The loop ends once the token is cancelled, there is no link, the link has run out,
            // or an owner has appeared, whichever comes first.
            while (!cancellation.IsCancellationRequested && Link is not null && !IsLinkExpired && Connection?.Owner is null)
            {
                await Root.Sleep(TimeSpan.FromSeconds(1), cancellation);
                // Checked after the sleep as well, in case Sleep returns rather than throws on
                // cancellation.
                if (cancellation.IsCancellationRequested) break;
                Clock = Root.Now();
                // Rechecks on ticks 5, 10, 15 and so on, about every five seconds. It only does so
                // while the connection is there, its bot is Active and it still has no owner.
                if (++ticks % 5 != 0 || Connection is not { Owner: null, Bot.Status: BotStatus.Connected }) continue;
                await LoadBotsAsync(true);
            }
        }
        catch (Exception) { /* Closed with the page. */ }
    }

    public void Stop()
    {
        watcher?.Cancel();
        watcher = null;
    }

    /// <summary>«Отмена» and «← Назад» — nothing is kept from the draft. Ignored while a save or a delete
    /// is running.</summary>
    public void Close()
    {
        // Closing mid-save or mid-delete is refused, because both close the form themselves when
        // they finish.
        if (IsBusy) return;
        triggers.CloseForm();
    }

    /// <summary>Snapshots for offline previews and the tests.</summary>
    public void Seed(
        IReadOnlyList<BotConnection>? bots = null,
        IReadOnlyList<WorkflowRunField>? runFields = null,
        IReadOnlyList<AgentChat>? chats = null,
        IssuedLink? link = null)
    {
        // Bots and Chats are always filled, so later non-forced loads leave the snapshot alone.
        Bots = Loadable<IReadOnlyList<BotConnection>>.Loaded(bots ?? []);
        if (runFields is not null)
        {
            RunFields = Loadable<IReadOnlyList<WorkflowRunField>>.Loaded(runFields);
            // Marks the seeded fields as belonging to the current scenario, so LoadRunFieldsAsync
            // does not replace them.
            runFieldsScenario = Values.ScenarioId;
        }
        Chats = Loadable<IReadOnlyList<AgentChat>>.Loaded(chats ?? []);
        Link = link;
    }
}
