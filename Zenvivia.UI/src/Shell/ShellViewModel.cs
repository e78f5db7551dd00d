using System.Collections.ObjectModel;
using Avalonia.Controls;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.License;
using Zenvivia.UI.Local;

namespace Zenvivia.UI.Shell;

/// <summary>
/// Top-level view model: the toolbar, the two rails, the conversation and the inspector.
/// </summary>
public sealed class ShellViewModel : Observable
{
    /// <summary>
    /// Both panes start presented. The inspector still needs HasInspector before it shows.
    /// </summary>
    private bool isSidebarPresented = true;
    private bool isInspectorPresented = true;
    private bool hasInspector;
    private IReadOnlyList<SidebarGroup> groups = [];
    private IReadOnlyList<SidebarGroup> pinnedGroups = [];
    private AccountSummary? account;

    private readonly ObservableCollection<ConversationMessage> feed = [];
    private bool isLoadingChat;
    private bool hasEarlier;
    private string? notice;
    private PendingQuestion? question;
    private IReadOnlyList<RailItem> sections = [];
    private Control? sectionSidebar;
    private Control? sectionContent;
    private SectionBack? sectionBack;
    private string chatTitle = "";
    private Confirmation? confirmation;
    private string? sidebarNote;
    private IReadOnlyList<PromptSuggestion> suggestions = [];
    private ComposerState composer = new();
    private ActivityState activity = new();
    private string greeting = "Добрый день";
    private Settings.SettingsViewModel? settings;
    private Search.GlobalSearchModel? search;
    private Voice.VoiceModeViewModel? voiceMode;
    private Settings.Tabs.SettingsTabsModel? settingsTabs;
    private string? alert;

    public FullAccessPrompt FullAccess { get; } = new();

    public ShellViewModel()
    {
        // Toggles go through the properties rather than the fields, so dependent flags such as
        // IsSectionSidebarShown are raised too.
        ToggleSidebarCommand = new Command(() => IsSidebarPresented = !IsSidebarPresented);
        ToggleInspectorCommand = new Command(() => IsInspectorPresented = !IsInspectorPresented);
        NewChatCommand = new Command(() => NewChatRequested?.Invoke());
        // Unlike the other commands, this one raises no event directly. SignOutRequested is raised
        // only from the confirm callback passed to Ask.
        SignOutCommand = new Command(AskToSignOut);
        LoadEarlierCommand = new Command(() => LoadEarlierRequested?.Invoke());
        OpenSettingsCommand = new Command(() => SettingsRequested?.Invoke());
        OpenSearchCommand = new Command(() => SearchRequested?.Invoke());
        DismissAlertCommand = new Command(() => Alert = null);
    }

    /// <summary>
    /// Puts the keyboard where a person expects it after choosing a chat - into the draft.
    /// </summary>
    public event System.Action? ComposerFocusRequested;
    public void FocusComposer() => ComposerFocusRequested?.Invoke();

    public Command OpenSearchCommand { get; }
    public event Action? SearchRequested;

    public Search.GlobalSearchModel? Search
    {
        get => search;
        set { if (Set(ref search, value)) Raise(nameof(HasSearch)); }
    }
    public bool HasSearch => search is not null;

    /// <summary>
    /// The live conversation with the assistant. Presence, not a flag: one surface, one state.
    /// </summary>
    public Voice.VoiceModeViewModel? VoiceMode
    {
        get => voiceMode;
        set { if (Set(ref voiceMode, value)) Raise(nameof(HasVoiceMode)); }
    }
    public bool HasVoiceMode => voiceMode is not null;

    public Command OpenSettingsCommand { get; }
    public event Action? SettingsRequested;

    public Settings.SettingsViewModel? Settings
    {
        get => settings;
        set { if (Set(ref settings, value)) Raise(nameof(HasSettings)); }
    }
    public bool HasSettings => settings is not null;
    public Settings.Tabs.SettingsTabsModel? SettingsTabs { get => settingsTabs; set => Set(ref settingsTabs, value); }

    /// <summary>
    /// Sign-out always asks first, in plain words, through the same question box.
    /// </summary>
    public void RequestSignOut() => AskToSignOut();

    public Command LoadEarlierCommand { get; }
    public event Action? LoadEarlierRequested;
    public event Action<PromptSuggestion>? SuggestionPicked;
    public void Pick(PromptSuggestion suggestion) => SuggestionPicked?.Invoke(suggestion);
    public event Action<SidebarEntry>? PinToggled;
    public event Action<SidebarEntry>? DeleteRequested;
    public void TogglePin(SidebarEntry entry) => PinToggled?.Invoke(entry);

    /// <summary>
    /// Deleting a conversation is the one thing the sidebar can do that cannot be undone, so it
    /// always goes through the question box - a misclick reaches for the menu, never past it.
    /// </summary>
    public void AskToDelete(SidebarEntry entry) => Ask(
        $"Удалить чат «{entry.Title}»?",
        $"Чат и его сообщения будут удалены с сервера. Вернуть их нельзя.",
        "Удалить",
        () => DeleteRequested?.Invoke(entry));

    public Command ToggleSidebarCommand { get; }
    public Command ToggleInspectorCommand { get; }
    public Command NewChatCommand { get; }
    public Command SignOutCommand { get; }
    public event Action? SignOutRequested;

    public event Action? NewChatRequested;
    public event Action<SidebarEntry>? EntrySelected;
    public void Select(SidebarEntry entry) => EntrySelected?.Invoke(entry);

    /// <summary>
    /// The sidebar's own switcher - passed through, not remodelled, and never null.
    /// </summary>
    public IReadOnlyList<RailItem> Sections { get => sections; set => Set(ref sections, value); }

    public event System.Action<RailItem>? RailItemSelected;
    public void SelectRail(RailItem item) => RailItemSelected?.Invoke(item);

    /// <summary>
    /// What the middle pane holds while a section is open in place of the chats column.
    /// </summary>
    public Control? SectionSidebar
    {
        get => sectionSidebar;
        set { if (Set(ref sectionSidebar, value)) RaiseSectionState(); }
    }

    public Control? SectionContent
    {
        get => sectionContent;
        set { if (Set(ref sectionContent, value)) RaiseSectionState(); }
    }

    /// <summary>
    /// Where the back control goes. Changing it says so too, because the conversation pane
    /// hides and shows with it.
    /// </summary>
    public SectionBack? SectionBack
    {
        get => sectionBack;
        set { if (Set(ref sectionBack, value)) RaiseSectionState(); }
    }

    public string ChatTitle
    {
        get => chatTitle;
        set => Set(ref chatTitle, value);
    }
    public LicenseModel License { get; init; } = null!;

    public bool HasSectionSidebar => sectionSidebar is not null;

    /// <summary>
    /// Shown and hid by the same click that shows and hides the chats column, so the toolbar's
    /// sidebar icon reads as one action no matter which pane is open.
    /// </summary>
    public bool IsSectionSidebarShown => sectionSidebar is not null && isSidebarPresented;

    /// <summary>
    /// While a section holds the middle column the chats column is hidden.
    /// </summary>
    public bool ShowsChatSidebar => sectionSidebar is null;
    public bool ShowsSection => sectionContent is not null;

    /// <summary>
    /// The conversation is the "main" page: it is there whenever no section page has been swapped in.
    /// </summary>
    public bool ShowsConversation => sectionContent is null;
    /// <summary>
    /// The back control appears only on the conversation page, never while a section page is
    /// swapped in.
    /// </summary>
    public bool HasSectionBack => sectionBack is not null && sectionContent is null;

    private void RaiseSectionState()
    {
        Raise(nameof(HasSectionSidebar));
        Raise(nameof(IsSectionSidebarShown));
        Raise(nameof(ShowsChatSidebar));
        Raise(nameof(ShowsSection));
        Raise(nameof(ShowsConversation));
        Raise(nameof(HasSectionBack));
        // ShowsInspector reads sectionContent, so a section opening or closing also has to update
        // the inspector.
        Raise(nameof(ShowsInspector));
    }

    public AccountSummary? Account
    {
        get => account;
        set
        {
            if (!Set(ref account, value)) return;
            Raise(nameof(HasAccount));
        }
    }

    public bool HasAccount => account is not null;

    public IReadOnlyList<SidebarGroup> Groups
    {
        get => groups;
        set => Set(ref groups, value);
    }

    public IReadOnlyList<SidebarGroup> PinnedGroups
    {
        get => pinnedGroups;
        set { if (Set(ref pinnedGroups, value)) Raise(nameof(HasPinnedGroups)); }
    }
    public bool HasPinnedGroups => pinnedGroups.Count > 0;

    public string? SidebarNote
    {
        get => sidebarNote;
        set { if (Set(ref sidebarNote, value)) Raise(nameof(HasSidebarNote)); }
    }
    public bool HasSidebarNote => !string.IsNullOrEmpty(sidebarNote);

    /// <summary>
    /// A new list is replayed onto the existing bubbles rather than swapped in: reading `Messages`
    /// is loading, and a reload throws every rendered attachment, sculpture and player away.
    /// </summary>
    public IReadOnlyList<ConversationMessage> Messages
    {
        get => feed;
        set => Sync(value);
    }

    /// <summary>
    /// Three cases. Earlier history prepended: feed [c,d], next [a,b,c,d] inserts a and b in front
    /// and updates c and d in place. Shared head by Id: feed [a,b,c], next [a,b,x,y] updates a and
    /// b, drops c and appends x and y. Nothing shared: the feed is cleared and refilled.
    /// </summary>
    private void Sync(IReadOnlyList<ConversationMessage> next)
    {
        var before = feed.Count;
        // Negative when the new list is shorter, which rules out the prepend path.
        var added = next.Count - feed.Count;

        // feed.Count > 0 keeps an empty feed out of this path, since Matches would succeed
        // trivially on it. With added > 0, offset + count equals next.Count, so Matches stays in
        // range.
        if (feed.Count > 0 && added > 0 && Matches(next, added, feed.Count))
        {
            // Inserting at i after the earlier inserts keeps the new messages in the order next
            // gives them, ahead of the existing bubbles.
            for (var i = 0; i < added; i++) feed.Insert(i, next[i]);
            // The existing items keep their identity and only take the new state through Apply, so
            // whatever is rendered for them stays.
            for (var i = added; i < next.Count; i++) feed[i].Apply(next[i]);
        }
        else
        {
            var shared = 0;
            // Matching is by Id from the front and stops at the first difference. Everything after
            // that point is replaced, even if later Ids match again.
            while (shared < next.Count && shared < feed.Count && feed[shared].Id == next[shared].Id)
                feed[shared].Apply(next[shared++]);

            // With nothing shared, one Clear replaces a run of single removals.
            if (shared == 0 && feed.Count > 0) feed.Clear();
            else while (feed.Count > shared) feed.RemoveAt(feed.Count - 1);

            for (var i = shared; i < next.Count; i++) feed.Add(next[i]);
        }

        // Reads as (before == 0) != (feed.Count == 0). The feed-state properties are raised only
        // when the feed goes between empty and non-empty, because they depend on nothing else in
        // the feed.
        if (before == 0 != (feed.Count == 0)) RaiseFeedState();
    }

    /// <summary>
    /// Earlier history only grows the front, so recognising it saves a full reload - and a full
    /// reload is what would lose every attachment already rendered on screen.
    /// </summary>
    private bool Matches(IReadOnlyList<ConversationMessage> next, int offset, int count)
    {
        // Compares the whole current feed against the tail of next, starting at offset. Any
        // mismatch means this is not a pure prepend.
        for (var i = 0; i < count; i++) if (feed[i].Id != next[offset + i].Id) return false;
        return true;
    }

    private void RaiseFeedState()
    {
        Raise(nameof(IsEmptyChat));
        Raise(nameof(HasMessages));
        Raise(nameof(IsOpeningChat));
    }

    /// <summary>
    /// Distinct from an empty chat, so reopening one does not flash the starter suggestions.
    /// </summary>
    public bool IsLoadingChat
    {
        get => isLoadingChat;
        // IsEmptyChat and IsOpeningChat both read isLoadingChat, so they are raised again here as
        // well as from Sync.
        set { if (Set(ref isLoadingChat, value)) RaiseFeedState(); }
    }

    public bool HasEarlier { get => hasEarlier; set => Set(ref hasEarlier, value); }

    public string? Notice
    {
        get => notice;
        set { if (Set(ref notice, value)) Raise(nameof(HasNotice)); }
    }
    public bool HasNotice => !string.IsNullOrEmpty(notice);
    public PendingQuestion? Question
    {
        get => question;
        set { if (Set(ref question, value)) Raise(nameof(HasQuestion)); }
    }
    public bool HasQuestion => question is not null;

    public IReadOnlyList<PromptSuggestion> Suggestions { get => suggestions; set => Set(ref suggestions, value); }
    public ComposerState Composer { get => composer; set => Set(ref composer, value); }
    public ActivityState Activity
    {
        get => activity;
        set { if (Set(ref activity, value)) Raise(nameof(HasPendingRequest)); }
    }

    public string Greeting { get => greeting; set => Set(ref greeting, value); }

    public bool IsEmptyChat => feed.Count == 0 && !isLoadingChat;
    public bool IsOpeningChat => feed.Count == 0 && isLoadingChat;
    public bool HasMessages => feed.Count > 0;

    public bool HasInspector
    {
        get => hasInspector;
        set { if (Set(ref hasInspector, value)) Raise(nameof(ShowsInspector)); }
    }

    public bool IsSidebarPresented
    {
        get => isSidebarPresented;
        // IsSectionSidebarShown is the only derived flag that depends on isSidebarPresented.
        set { if (Set(ref isSidebarPresented, value)) Raise(nameof(IsSectionSidebarShown)); }
    }

    public bool IsInspectorPresented
    {
        get => isInspectorPresented;
        // Three conditions feed ShowsInspector, and each one's setter raises it: HasInspector,
        // this property, and the section state.
        set { if (Set(ref isInspectorPresented, value)) Raise(nameof(ShowsInspector)); }
    }

    public bool ShowsInspector => hasInspector && isInspectorPresented && sectionContent is null;
    public bool HasPendingRequest => activity.HasRequest;

    /// <summary>Non-null while a yes/no question is waiting for an answer. Single at a time.</summary>
    public Confirmation? Confirmation
    {
        get => confirmation;
        // Private setter: a question is raised only through Ask. Calling Ask while one is pending
        // replaces it, which keeps it to one at a time.
        private set { if (Set(ref confirmation, value)) Raise(nameof(HasConfirmation)); }
    }

    public bool HasConfirmation => confirmation is not null;

    /// <summary>
    /// Always the same shape, regardless of what's inside: the user won't learn one layout for
    /// one action and another for the next. Used wherever a danger gets a second look.
    /// </summary>
    public void Ask(string title, string message, string confirmTitle, Action onConfirm) =>
        Confirmation = new Confirmation(title, message, confirmTitle, onConfirm, () => Confirmation = null);

    public string? Alert
    {
        get => alert;
        // Changed only by ShowAlert and DismissAlertCommand. Unlike Notice and SidebarNote, an
        // empty message still counts as an alert, because HasAlert checks only for null.
        private set { if (Set(ref alert, value)) Raise(nameof(HasAlert)); }
    }

    public bool HasAlert => alert is not null;
    public Command DismissAlertCommand { get; }

    public void ShowAlert(string message) => Alert = message;

    private void AskToSignOut() => Ask(
        "Выйти из учётной записи?",
        "Чаты и настройки останутся на сервере. Этот компьютер отключится от него до следующего входа.",
        "Выйти",
        () => SignOutRequested?.Invoke());
}
