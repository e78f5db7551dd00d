using Zenvivia.Core;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.App;

/// <summary>
/// Controls the shell's left-rail sections: builds each section's screen on
/// first open, swaps its sidebar and content into the shell, and lets the open
/// section host a chat in place of its content.
/// </summary>
public sealed class SectionsController : IDisposable
{
    private readonly ShellViewModel shell;
    private readonly ChatController chats;
    private readonly AccountService account;
    /// <summary>
    /// Keyed by section id. Registering the same id again replaces the factory but not a screen
    /// already built from it.
    /// </summary>
    private readonly Dictionary<string, Func<ISectionScreen>> factories = [];
    /// <summary>
    /// Screens built so far. They are kept until Dispose, so returning to a section reuses its
    /// views.
    /// </summary>
    private readonly Dictionary<string, ISectionScreen> screens = [];
    private string? openedId;
    private FeatureAccess access = FeatureAccess.None;
    private IReadOnlyList<AppSection> available = [];
    /// <summary>
    /// Id of the open section whose pane shows a chat, or null when there is none. HostChat sets it
    /// only for the open section.
    /// </summary>
    private string? chatHostId;
    private bool isDisposed;

    /// <summary>The sections the user can currently open.</summary>
    public IReadOnlyList<AppSection> Available => available;

    /// <summary>Currently open section, or null while the chats show.</summary>
    public string? OpenedId => openedId;

    /// <summary>Whether the open section is hosting a chat.</summary>
    public bool HostsChat => chatHostId is not null;

    /// <summary>
    /// The chat shown on the open section's chat host, or null when none.
    /// </summary>
    public string? SectionChatId => chatHostId is null ? null : chats.Conversation?.ChatId;

    /// <summary>
    /// Raised when the chat hosted by a section changes.
    /// </summary>
    public event Action? SectionChatChanged;

    /// <summary>
    /// The feature access loaded from the account; None until loaded.
    /// </summary>
    public FeatureAccess Access { get => access; }

    /// <summary>
    /// The feature flags loaded from the account; None until loaded.
    /// </summary>
    public FeatureFlags Flags { get; private set; } = FeatureFlags.None;

    /// <summary>
    /// Raised once the account's access and flags have been loaded.
    /// </summary>
    public event Action? AccessChanged;

    public SectionsController(ShellViewModel shell, ChatController chats, AccountService account)
    {
        this.shell = shell;
        this.chats = chats;
        this.account = account;
        shell.RailItemSelected += OnRailItemSelected;
        chats.Library.Changed += Refresh;
        chats.MainChatShown += ShowChats;
        // No factory is registered yet, so the rail holds only the chats item.
        Refresh();
    }

    public void Register(AppSection section, Func<ISectionScreen> create)
    {
        factories[section.Id] = create;
        // A section becomes navigable only once it is registered, so the rail is rebuilt on each
        // registration.
        Refresh();
    }

    public bool IsAvailable(AppSection section) => available.Contains(section);

    /// <summary>
    /// Reads the account entitlements and feature flags and refreshes the
    /// rail once; the chat continues when the request fails or the session has
    /// gone.
    /// </summary>
    public async Task StartAsync()
    {
        // Both requests start before either is awaited, so they run at the same time.
        Task<FeatureAccess?> loadingAccess = AttemptAsync(() => account.FeatureAccessAsync());
        Task<FeatureFlags?> loadingFlags = AttemptAsync(() => account.FeatureFlagsAsync());
        FeatureAccess? loadedAccess = await loadingAccess;
        FeatureFlags? loadedFlags = await loadingFlags;
        // Disposal may have happened while the requests ran. After that, no state changes and no
        // event is raised.
        if (isDisposed) return;
        // A failed load keeps the previous value, which is None until the first success.
        if (loadedAccess is not null) access = loadedAccess;
        if (loadedFlags is not null) Flags = loadedFlags;
        Refresh();
        AccessChanged?.Invoke();
    }

    private static async Task<T?> AttemptAsync<T>(Func<Task<T?>> request) where T : class
    {
        try { return await request(); }
        catch (Exception exception) when (exception is ApiException or SignedOutException) { return null; }
    }

    public void Dispose()
    {
        // Repeated calls return here.
        if (isDisposed) return;
        isDisposed = true;
        shell.RailItemSelected -= OnRailItemSelected;
        chats.Library.Changed -= Refresh;
        chats.MainChatShown -= ShowChats;
        // Only screens that were actually built are disposed. Their dispose callbacks, such as the
        // Projects chat subscription, run here.
        foreach (ISectionScreen screen in screens.Values)
            screen.Dispose();
        screens.Clear();
    }

    private void OnRailItemSelected(RailItem item)
    {
        if (item.Id == "chats")
        {
            ShowChats();
            return;
        }
        if (item.Id == openedId && chatHostId is not null)
        {
            // Pressing the open section again closes the chat it hosts.
            CloseSectionChat();
            return;
        }
        // Reselecting the open section without a hosted chat shows it again and reruns its
        // activation.
        Open(item.Id);
    }

    /// <summary>
    /// Opens a section the user can reach, closing any chat a section is
    /// hosting.
    /// </summary>
    public void Open(string sectionId)
    {
        // Unregistered or gated ids are ignored, including ids from stale search results or
        // shortcuts.
        if (isDisposed || available.All(section => section.Id != sectionId)) return;
        if (chatHostId is not null)
        {
            // The host is cleared before listeners run, so SectionChatId reads null when they do.
            chatHostId = null;
            chats.NewChat();
            SectionChatChanged?.Invoke();
        }
        Show(sectionId);
    }

    private void Show(string sectionId)
    {
        if (!screens.TryGetValue(sectionId, out ISectionScreen? screen))
        {
            // With no factory, the current view stays unchanged.
            if (!factories.TryGetValue(sectionId, out Func<ISectionScreen>? create))
                return;
            screens[sectionId] = screen = create();
        }
        openedId = sectionId;
        // Removes any back button left over from a hosted chat.
        shell.SectionBack = null;
        shell.SectionSidebar = screen.Sidebar;
        shell.SectionContent = screen.Content;
        // Rebuilt so the rail highlights the newly opened section.
        Refresh();
        // Activation is not awaited, so the views are in place before it finishes.
        _ = screen.ActivateAsync();
    }

    /// <summary>
    /// Shows the chats pane, closing any chat a section is hosting.
    /// </summary>
    public void ShowChats()
    {
        if (isDisposed) return;
        if (chatHostId is not null)
        {
            chatHostId = null;
            chats.NewChat();
            SectionChatChanged?.Invoke();
        }
        // Cleared before Refresh so the chats item is the one highlighted.
        openedId = null;
        shell.SectionBack = null;
        shell.SectionSidebar = null;
        shell.SectionContent = null;
        Refresh();
    }

    /// <summary>
    /// Shows the chats pane with the text added to the composer's draft, unsent.
    /// </summary>
    public void ShowChats(string draft)
    {
        ShowChats();
        shell.Composer.Text = string.IsNullOrWhiteSpace(shell.Composer.Text) ? draft : shell.Composer.Text.TrimEnd() + " " + draft;
        shell.FocusComposer();
    }

    /// <summary>
    /// Opens the chat on the section's chat host; ignored unless that section
    /// is open.
    /// </summary>
    public void OpenChat(string chatId, AppSection section)
    {
        // HostChat fails unless this section is the open one, so chat requests from other pages do
        // nothing.
        if (!HostChat(section)) return;
        chats.OpenChat(chatId);
        SectionChatChanged?.Invoke();
    }

    /// <summary>
    /// Starts a fresh chat with the agent on its section chat host and, when
    /// the text is given, pre-fills its composer without sending it.
    /// </summary>
    public void StartAgentChat(string agentId, AppSection section, string? prompt = null)
    {
        if (!HostChat(section)) return;
        chats.StartAgentChat(agentId);
        if (prompt is not null) shell.Composer.Text = prompt;
        SectionChatChanged?.Invoke();
    }

    /// <summary>
    /// Starts a new project chat in the given workspace on the section's chat
    /// host.
    /// </summary>
    public void StartProjectChat(string projectId, string workspaceId, AppSection section)
    {
        if (!HostChat(section)) return;
        chats.NewChat(projectId, workspaceId);
        SectionChatChanged?.Invoke();
    }

    private bool HostChat(AppSection section)
    {
        if (isDisposed || openedId != section.Id) return false;
        chatHostId = section.Id;
        // The page content leaves the pane, and the back button returns to it through
        // CloseSectionChat.
        shell.SectionContent = null;
        shell.SectionBack = new SectionBack(section.Title, new Design.Command(CloseSectionChat));
        return true;
    }

    /// <summary>
    /// Drops the section's own chat host and its conversation, returning its
    /// pane to the page content.
    /// </summary>
    public void CloseSectionChat()
    {
        // Captured before clearing so the page can be restored below.
        string? hostingSection = chatHostId;
        if (hostingSection is null) return;
        chatHostId = null;
        chats.NewChat();
        SectionChatChanged?.Invoke();
        // A host closed while its page is still open: swap the host back for the
        // page content.
        if (openedId == hostingSection) Show(hostingSection);
    }

    /// <summary>
    /// Recomputes the navigable pages and the rail items from the current
    /// access and registered sections; chats stay the fixed first item.
    /// </summary>
    private void Refresh()
    {
        if (isDisposed) return;
        // A section with no registered factory never appears, whatever the access or role.
        available = AppSection.Available(access, chats.Library.User?.Role, factories.Keys.ToHashSet());
        // The open section may have just become unavailable.
        if (openedId is not null && available.All(section => section.Id != openedId)) ShowChats();
        shell.Sections =
        [
            new RailItem("chats", "Чаты", Design.IconKind.Chats, openedId is null),
            .. available.Select(section =>
                new RailItem(section.Id, section.Title, section.Icon, section.Id == openedId))
        ];
    }
}
