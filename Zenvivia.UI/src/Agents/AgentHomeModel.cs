using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// A failed pairing-link request, kept with the bot it was for so the notice names what actually failed. It is a value compared by content.
/// </summary>
internal sealed record PairingFailure(BotChannel Channel, string Message);

/// <summary>
/// The agent home: chat starters, status markers, connection status, a generated link with a countdown, a copy action, and the chat list that appears after the first chat exists.
/// </summary>
internal sealed class AgentHomeModel
{
    /// <summary>
    /// One link per channel, and a new request replaces it. Each entry keeps the pairing count at
    /// issue time, so a later rise means the link was used.
    /// </summary>
    private readonly Dictionary<BotChannel, IssuedLink> links = [];
    private readonly AgentsContext root;
    private CancellationTokenSource? watcher;
    private HomeState state;
    private AgentDetail? detail;
    private Loadable<IReadOnlyList<AgentChat>> chats;
    private IReadOnlyList<AgentRun> runs = [];
    private PairingFailure? pairingError;
    private BotChannel? requestingLink;
    private bool copying;
    private IReadOnlyList<BotConnection> bots = [];
    private DateTimeOffset clock;

    public AgentHomeModel(AgentsContext root, string agentId)
    {
        this.root = root;
        AgentId = agentId;
        Clock = root.Now();
    }

    public string AgentId { get; }

    /// <summary>
    /// Every setter here calls Touch, so setting several properties in a row redraws several times.
    /// </summary>
    public HomeState State { get => state; private set { state = value; root.Touch(); } }

    public AgentDetail? Detail { get => detail; private set { detail = value; root.Touch(); } }

    public Loadable<IReadOnlyList<AgentChat>> Chats { get => chats; private set { chats = value; root.Touch(); } }

    public IReadOnlyList<AgentRun> Runs { get => runs; private set { runs = value; root.Touch(); } }

    public IReadOnlyList<BotConnection> Bots { get => bots; private set { bots = value; root.Touch(); } }

    /// <summary>
    /// The last failed pairing-link request, if it is still current, so the notice sits under the bot it was about.
    /// </summary>
    public PairingFailure? PairingError { get => pairingError; private set { pairingError = value; root.Touch(); } }

    /// <summary>
    /// The bot whose pairing link is being requested right now; no further request starts until it answers.
    /// </summary>
    public BotChannel? RequestingLink { get => requestingLink; private set { requestingLink = value; root.Touch(); } }

    /// <summary>
    /// Whether copying the agent is in flight, so a second copy cannot start until the first finishes.
    /// </summary>
    public bool IsCopying { get => copying; private set { copying = value; root.Touch(); } }

    /// <summary>
    /// The current moment the link countdowns are measured against. It is a plain moment, not a captured remainder, so the view recomputes every value from it at draw time instead of holding one.
    /// </summary>
    public DateTimeOffset Clock { get => clock; private set { clock = value; root.Touch(); } }

    public bool IsPlatformAdmin => root.IsPlatformAdmin;

    public bool CanEdit => Detail?.Viewer.CanEditAgent == true;

    /// <summary>
    /// Copying is offered only to a viewer who cannot edit the agent and may create agents.
    /// </summary>
    public bool CanCopy => Detail is { } d && !CanEdit && root.CanCreateAgents && d.Viewer.CanCopy(d.Agent);

    public IReadOnlyList<AgentChatRow> Rows
    {
        get
        {
            if (detail is not { } d)
            {
                return [];
            }

            // Chats that are not loaded yet count as an empty list here.
            return ChatChannelRules.Rows(Chats.Value ?? [], Runs, d.Bot, d.Peers, d.Agent.JournalChatId);
        }
    }

    /// <summary>
    /// Whether the agent has finished loading without ever having any chat, which is what shows the starter story. Chats that failed to load leave this false so the home does not claim the agent has none.
    /// </summary>
    public bool HasNoChats => Chats.Value is { Count: 0 };

    public IReadOnlyList<AgentMark> Marks
    {
        get
        {
            if (detail is not { } d)
            {
                return [];
            }

            return [
                CatalogRules.StatusMark(d.Agent.Enabled),
                .. CatalogRules.AccessMarks(d.Agent, d.Viewer),
                .. CatalogRules.ChannelMarks(d.Agent, d.Bots, d.Triggers, d.ScheduleText)];
        }
    }

    /// <summary>
    /// The bots offered in the pairing block, leaving out any that was replaced.
    /// </summary>
    public IReadOnlyList<BotConnection> PairingBots => [.. Bots.Where(connection => connection.Bot.Status != BotStatus.Disabled)];

    public async Task LoadAsync()
    {
        State = HomeState.Loading;
        try
        {
            Detail = await root.Services.Agents.AgentAsync(AgentId);
            State = HomeState.Loaded;
        }
        catch (Exception exception)
        {
            // Detail is cleared so a failed reload cannot leave an earlier agent on screen.
            Detail = null;
            State = AgentErrorChecks.IsNotFound(exception) ? HomeState.Missing : HomeState.Failed;
            return;
        }

        /* The conversations require agent access, which a platform admin does not hold for an agent not assigned to them, so the chat list and the bot links are skipped for such a viewer rather than shown as an error over an otherwise loaded page. */
        if (IsPlatformAdmin)
        {
            return;
        }

        // Both steps start before either is awaited, so they run side by side; each catches its
        // own failures.
        var chats = LoadChatsAsync();
        var extras = LoadExtrasAsync();
        await chats;
        await extras;
    }

    public async Task LoadChatsAsync()
    {
        // Conversations have their own short network step. The home stays readable, only the chat block shows that it loads or retries.
        if (Chats.Value is null)
        {
            // Loading shows only when nothing is on screen yet, so a refetch keeps the current
            // list visible.
            Chats = Loadable<IReadOnlyList<AgentChat>>.Loading;
        }

        try
        {
            var loaded = await root.Services.Agents.ChatsAsync(AgentId);
            Chats = Loadable<IReadOnlyList<AgentChat>>.Loaded(loaded);
        }
        catch (Exception)
        {
            // A failed refetch keeps what is already on screen rather than replacing it with an error over an otherwise readable page; only a load with nothing yet to show reaches Failed.
            if (Chats.Value is null)
            {
                Chats = Loadable<IReadOnlyList<AgentChat>>.Failed("Не удалось загрузить чаты агента");
            }
        }
    }

    private async Task LoadExtrasAsync()
    {
        try
        {
            Runs = await root.Services.Agents.RunsAsync(AgentId);
        }
        catch (Exception)
        {
            // Failed runs read as no runs instead of an error.
            Runs = [];
        }

        // The bot table and its links are requested only for a viewer who cannot edit the agent.
        if (!CanEdit)
        {
            await LoadBotsAsync();
        }
    }

    private async Task LoadBotsAsync()
    {
        try
        {
            Bots = await root.Services.Agents.BotsAsync(AgentId);
        }
        catch (Exception)
        {
            return;
        }

        // A channel counts as paired when its own pairings exceed the baseline. For example, a
        // link issued with 1 pairing is dropped once the table shows 2, and one notice covers
        // every channel that arrived together.
        var arrived = links.Where(pair => PairedCount(pair.Key) > pair.Value.PairedBefore).Select(pair => pair.Key).ToList();
        if (arrived.Count == 0)
        {
            return;
        }

        foreach (var channel in arrived)
        {
            links.Remove(channel);
        }

        root.Notify("Аккаунт привязан: можно писать боту");
    }

    /// <summary>
    /// Test-role peers are left out, and a channel with no bot yields an empty list.
    /// </summary>
    public IReadOnlyList<ChannelPeer> OwnPairings(BotChannel channel) =>
        [.. (Bots.FirstOrDefault(connection => connection.Bot.Channel == channel)?.ActivePeers ?? []).Where(peer => peer.Role != PeerRole.Group)];

    public int PairedCount(BotChannel channel) => OwnPairings(channel).Count;

    public IssuedLink? ActiveLink(BotChannel channel) =>
        links.TryGetValue(channel, out var link) && link.SecondsLeft(Clock) > 0 ? link : null;

    /// <summary>
    /// An expired link stays in the dictionary, so the expired state keeps showing until a new
    /// request or a pairing removes it.
    /// </summary>
    public bool IsLinkExpired(BotChannel channel) =>
        links.TryGetValue(channel, out var link) && link.SecondsLeft(Clock) == 0;

    public void Back() => root.ShowCatalog();

    public void OpenSettings() => root.OpenSettings(AgentId);

    public void NewChat() => root.OnOpenChat(AgentId);

    public void Choose(string starter)
    {
        if (root.OnStartChat is { } start)
        {
            start(AgentId, starter);
        }
        else
        {
            root.OnOpenChat(AgentId);
        }
    }

    public void Open(AgentChat chat) => root.OnOpenExistingChat(chat.Id);

    public async Task CopyAgentAsync()
    {
        if (IsCopying)
        {
            return;
        }

        IsCopying = true;
        try
        {
            // The flag resets in finally even when duplication throws; the exception still reaches
            // the caller.
            await root.DuplicateAsync(AgentId);
        }
        finally
        {
            IsCopying = false;
        }
    }

    public async Task RequestLinkAsync(BotChannel channel)
    {
        // The guard is global, so a request on one channel also blocks the others until it
        // answers.
        if (RequestingLink is not null)
        {
            return;
        }

        // The old notice is cleared first, so it only ever names the latest request.
        PairingError = null;
        RequestingLink = channel;
        try
        {
            var pairing = await root.Services.Agents.PairingLinkAsync(AgentId, channel);
            // Expiry is counted from the moment of the response. ExpiresIn 300 gives now plus 300
            // seconds, and the current pairing count becomes the baseline.
            links[channel] = new IssuedLink(pairing.Url, root.Now().AddSeconds(pairing.ExpiresIn), PairedCount(channel));
            // The clock is refreshed so the new countdown starts from now rather than from the
            // last tick.
            Clock = root.Now();
            WatchLinks();
        }
        catch (Exception exception)
        {
            var message = ServerRefusal.From(exception)?.Code == "pairing_unavailable"
                ? "Привязка сейчас недоступна. Попробуйте позже."
                : AgentFormat.Message(exception, "Не удалось получить ссылку. Попробуйте ещё раз.");
            PairingError = new PairingFailure(channel, message);
        }
        finally
        {
            RequestingLink = null;
        }
    }

    public async Task CopyAsync(IssuedLink link)
    {
        await root.Desktop.CopyAsync(link.Url);
        root.Notify("Ссылка скопирована");
    }

    public void OpenLink(IssuedLink link) => root.Desktop.OpenLink(link.Url);

    private void WatchLinks()
    {
        // One watcher covers every generated link; a fresh link restarts it so a newly created countdown is never left without one. The loop ends when every link has expired or when it is cancelled, and a cancelled wait also ends it.
        watcher?.Cancel();
        // The previous loop is cancelled before the new one starts, so at most one loop ticks and
        // polls.
        var source = watcher = new CancellationTokenSource();
        _ = WatchAsync(source.Token);
    }

    private async Task WatchAsync(CancellationToken cancellation)
    {
        var tick = 0;
        while (!cancellation.IsCancellationRequested && links.Values.Any(link => link.SecondsLeft(Clock) > 0))
        {
            try
            {
                // Any failure of the wait, including cancellation, ends the loop.
                await root.Sleep(TimeSpan.FromSeconds(1), cancellation);
            }
            catch (Exception)
            {
                break;
            }

            // A cancellation that lands just as the sleep returns normally still stops the loop
            // before the clock moves.
            if (cancellation.IsCancellationRequested)
            {
                break;
            }

            Clock = root.Now();
            tick++;
            // Every fifth tick, about every five seconds, the bot table is refetched to spot new
            // pairings; its failures are swallowed there.
            if (tick % 5 == 0)
            {
                await LoadBotsAsync();
            }
        }
    }

    public void StopWatching()
    {
        watcher?.Cancel();
        watcher = null;
    }

    /// <summary>
    /// Seeds the home without running the network steps, for trying the screens directly and for tests.
    /// </summary>
    public void Seed(HomeState state, AgentDetail? detail = null, IReadOnlyList<AgentChat>? chats = null, IReadOnlyList<AgentRun>? runs = null, IReadOnlyList<BotConnection>? bots = null, IReadOnlyDictionary<BotChannel, IssuedLink>? links = null)
    {
        Detail = detail;
        State = state;
        // With no chats given the state is Idle, not an empty list, so HasNoChats stays false.
        Chats = chats is null ? Loadable<IReadOnlyList<AgentChat>>.Idle : Loadable<IReadOnlyList<AgentChat>>.Loaded(chats);
        Runs = runs ?? [];
        Bots = bots ?? [];
        // Seeded links replace all earlier ones, and no watcher starts, so their countdowns do not
        // tick.
        this.links.Clear();
        foreach (var (channel, link) in links ?? new Dictionary<BotChannel, IssuedLink>())
        {
            this.links[channel] = link;
        }

        // The link dictionary has no setter to call Touch, so this redraw covers the replaced
        // links.
        root.Touch();
    }
}
