using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.Local;
using Zenvivia.UI.Search;
using Zenvivia.UI.Shell;
using Zenvivia.UI.Voice;

namespace Zenvivia.UI.App;

/// <summary>
/// Веду окно диалога текущим порядком: чат выбран в списке, его разговор подключается,
/// а ход может жить в фоне дальше. Окно — это сам разговор: выбор другого чата отключает
/// прежний, не отменяя его ход. Модели списка чатов и разговора живут в ядре, а это — их
/// представление в главном окне.
/// </summary>
public sealed partial class ChatController : IDisposable
{
    private readonly ShellViewModel shell;
    private readonly ChatStack stack;
    private readonly ChatLibraryModel library;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<string?>? refusal;
    private ConversationModel? conversation;
    private string? selectedChatId;
    private string? pendingAgentId;
    private string? ownNotice;
    private readonly string greeting;
    private IReadOnlyList<ChatModelOption> shownModels = [];
    private bool isDisposed;
    private readonly VoiceFeatures? voiceFeatures;
    private ChatMessage? stepsOf;
    private readonly List<UploadedFile> attachments = [];
    private IReadOnlyList<Zenvivia.UI.Chat.ActionSummary> steps = [];
    private IReadOnlyList<DeviceSummary> shownDevices = [];
    /// <summary>
    /// Оболочка сообщает, открыт ли чат внутри раздела: там подсказки для папки не показываются.
    /// </summary>
    public Func<bool> IsSectionChat { get; set; } = () => false;
    private readonly LocalWorkCoordinator? work;

    /// <summary>Голосовые сессии этого окна: <c>null</c> там, где голос не подключён.</summary>
    public ComposerVoice? Voice { get; }

    public ChatController(
        ShellViewModel shell,
        ChatStack stack,
        IModelPreferenceStore? modelPreference = null,
        Func<DateTimeOffset>? now = null,
        Func<string?>? refusal = null,
        VoiceStack? voice = null,
        LocalWorkCoordinator? work = null)
    {
        this.shell = shell;
        this.stack = stack;
        this.refusal = refusal;
        this.work = work;
        this.now = now ?? (() => DateTimeOffset.Now);
        // Kept so the greeting can be restored after agent mode replaces it with the agent's name.
        greeting = shell.Greeting;
        library = new ChatLibraryModel(stack.Library, modelPreference);
        library.Changed += SyncLibrary;
        if (work is not null)
        {
            work.Changed += OnLocalWorkChanged;
        }

        shell.Suggestions = NewChatSuggestions;
        shell.EntrySelected += OnEntrySelected;
        shell.NewChatRequested += OnNewChatRequested;
        shell.LoadEarlierRequested += LoadEarlier;
        shell.SuggestionPicked += OnSuggestionPicked;
        shell.PinToggled += OnPinToggled;
        shell.DeleteRequested += OnDeleteRequested;
        shell.SearchRequested += OpenSearch;
        Subscribe(shell.Composer);
        if (voice is not null)
        {
            // With no open conversation, the chat id passed is an empty string.
            Voice = voice.Compose(
                SendDictated, () => IsVoiceModeAvailable, () => conversation?.ChatId ?? "", RefreshChatsForVoice);
            voiceFeatures = new VoiceFeatures(shell, Voice);
        }
    }

    private static readonly IReadOnlyList<PromptSuggestion> Suggestions =
    [
        new PromptSuggestion(IconKind.Document, "Разобрать документ",
            "Сделай краткую выжимку приложенного документа и отметь спорные места."),
        new PromptSuggestion(IconKind.Mail, "Написать письмо",
            "Напиши письмо. Кому и о чём: "),
        new PromptSuggestion(IconKind.Checklist, "Составить план",
            "Составь план: шаги, сроки и риски. Задача: "),
        new PromptSuggestion(IconKind.Info, "Объяснить тему",
            "Объясни простыми словами и по шагам: "),
    ];

    /// <summary>
    /// При подключённой папке первой идёт подсказка про неё, а за ней три общие.
    /// </summary>
    private static readonly IReadOnlyList<PromptSuggestion> FolderSuggestions =
    [
        new PromptSuggestion(IconKind.Folder, "Разобраться в папке",
            "Посмотри, что лежит в этой папке, и объясни, как всё устроено.")
        { Place = ExecutionPlace.ThisComputer },
        .. Suggestions.Take(3),
    ];

    /// <summary>
    /// Folder suggestions appear only with an attached local folder outside a section chat.
    /// </summary>
    private IReadOnlyList<PromptSuggestion> NewChatSuggestions =>
        work is { Local.IsAttached: true } && !IsSectionChat() ? FolderSuggestions : Suggestions;

    public ChatLibraryModel Library => library;

    /// <summary>Открытый разговор, если чат выбран.</summary>
    public ConversationModel? Conversation => conversation;

    /// <summary>
    /// Факты об открытом чате для правого блока: не слово пользователя, а состояние, которое
    /// оболочка достаёт из ядра. Панель не видит чат — только эти сведения, без толкования слов.
    /// </summary>
    public OpenChat OpenChatFacts
    {
        get
        {
            var open = conversation;
            var lastReply = open?.Messages.LastOrDefault(message => message.Role == ChatRole.Assistant);
            // IsStarted uses a lifted comparison, so it is false when there is no conversation.
            return new OpenChat
            {
                ChatId = open?.ChatId,
                IsStarted = open?.Messages.Count > 0,
                WorkspaceId = open?.Context.WorkspaceId,
                IsAgentChat = pendingAgentId is not null || open?.Context.AgentId is not null,
                IsNewAgentChat = pendingAgentId is not null,
                NewAgentId = pendingAgentId,
                IsSectionChat = IsSectionChat(),
                IsReadOnly = open?.IsReadOnly ?? false,
                IsLoading = open?.Phase.Kind == ConversationPhaseKind.Loading,
                IsResponding = open?.CanStop ?? false,
                LastAssistantMessageId = lastReply?.Id,
                Steps = Steps(lastReply),
            };
        }
    }

    /// <summary>
    /// Шаги последнего ответа: из его действий, иначе из событий выполнения. Результат
    /// запоминается для того же сообщения.
    /// </summary>
    private IReadOnlyList<Zenvivia.UI.Chat.ActionSummary> Steps(ChatMessage? last)
    {
        // Compared with ==, so the cached list comes back while the same last reply keeps coming
        // in. At first stepsOf is null and steps is empty, so a chat with no reply never builds
        // anything.
        if (last == stepsOf)
        {
            return steps;
        }

        stepsOf = last;
        IReadOnlyList<Zenvivia.UI.Chat.ActionSummary> built =
            last is null ? [] : [.. last.Actions.Select(ChatAdapters.Action).OfType<Zenvivia.UI.Chat.ActionSummary>()];
        // Activities are a fallback, used only when no action maps to a summary. Summary notes
        // are always left out.
        if (built.Count == 0 && last is not null)
        {
            built = [.. last.Activities.Where(item => item.Kind is not ActivityKind.Summary)
                .Select(ChatAdapters.Step)];
        }

        return steps = built;
    }

    /// <summary>Открываю новый чат, подтягиваю список и включаю его автообновление.</summary>
    public async Task StartAsync()
    {
        NewChat();
        await library.LoadAsync();
        if (isDisposed)
        {
            return;
        }

        library.StartAutoRefresh();
        // NewChat ran before the list loaded, so its context came from the defaults that existed
        // before loading. Only a chat still without messages takes the loaded default. An opened
        // or started chat keeps its own.
        if (conversation is { Messages.Count: 0 })
        {
            conversation.Context = library.DefaultContext();
        }

        SyncLibrary();
    }

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // Set first so callbacks arriving during teardown return early.
        isDisposed = true;
        voiceFeatures?.Dispose();
        if (work is not null)
        {
            work.Changed -= OnLocalWorkChanged;
        }

        library.Changed -= SyncLibrary;
        library.Dispose();
        // Detach also disposes the open conversation.
        Detach();
        shell.EntrySelected -= OnEntrySelected;
        shell.NewChatRequested -= OnNewChatRequested;
        shell.LoadEarlierRequested -= LoadEarlier;
        shell.SuggestionPicked -= OnSuggestionPicked;
        shell.PinToggled -= OnPinToggled;
        shell.DeleteRequested -= OnDeleteRequested;
        shell.SearchRequested -= OpenSearch;
        Unsubscribe(shell.Composer);
        shell.Search?.Close();
    }

    /// <summary>Новый чат выбран из списка чатов: оболочка показывает главное окно, а не раздел.</summary>
    public event Action? MainChatShown;

    private void OnNewChatRequested()
    {
        MainChatShown?.Invoke();
        NewChat();
    }

    /// <summary>Новый пустой чат, при необходимости привязанный к проекту или папке.</summary>
    public void NewChat(string? projectId = null, string? workspaceId = null)
    {
        if (isDisposed)
        {
            return;
        }

        // Cleared before Attach, because Attach's SyncLibrary highlights the sidebar by
        // selectedChatId.
        selectedChatId = null;
        LeaveAgent();
        work?.NewChatStarted();
        var context = library.DefaultContext() with { ProjectId = projectId, WorkspaceId = workspaceId };
        Attach(new ConversationModel(library.NewChatId(), stack.Chats, stack.Turns, context, isNew: true, needsTitle: true));
        shell.FocusComposer();
    }

    /// <summary>
    /// Новый чат с агентом: идентификатор чата выдаётся на сервере при первой отправке, а до
    /// тех пор разговора нет.
    /// </summary>
    public void StartAgentChat(string agentId)
    {
        if (isDisposed || library.Agents.FirstOrDefault(candidate => candidate.Id == agentId)
            is not { } agent)
        {
            return;
        }

        // With no conversation, both Send and dictation route to SendToAgentAsync for this agent.
        Detach();
        selectedChatId = null;
        pendingAgentId = agentId;
        ownNotice = null;
        ClearAttachments();
        shell.Greeting = agent.Name;
        shell.Suggestions = [];
        work?.NewChatStarted();
        SyncConversation();
        SyncLibrary();
        shell.FocusComposer();
    }

    /// <summary>Возвращаю обычный чат из режима чата с агентом.</summary>
    private void LeaveAgent()
    {
        pendingAgentId = null;
        ownNotice = null;
        ClearAttachments();
        shell.Greeting = greeting;
        shell.Suggestions = NewChatSuggestions;
    }

    /// <summary>
    /// Открытие чата из списка: старый разговор отключается, новый загружается с контекстом
    /// из сведений списка.
    /// </summary>
    public void OpenChat(string chatId)
    {
        // Reopening the chat already shown is ignored, so its model is not rebuilt and loaded
        // again.
        if (isDisposed || conversation?.ChatId == chatId)
        {
            return;
        }

        var info = library.Chats.FirstOrDefault(candidate => candidate.Id == chatId);
        selectedChatId = chatId;
        LeaveAgent();
        work?.ChatOpened();
        var context = library.DefaultContext(info);
        // A chat missing from the list gets the default context and is writable.
        var model = new ConversationModel(
            chatId, stack.Chats, stack.Turns, context, isReadOnly: info?.IsReadOnly ?? false);
        Attach(model);
        shell.FocusComposer();
        _ = LoadAsync(model);
    }

    private async Task LoadAsync(ConversationModel model)
    {
        await model.LoadAsync();
        // Each await can outlast a switch to another chat. Without this check, a late load of the
        // previous chat would mark it viewed and refresh work changes for a chat no longer shown.
        if (isDisposed || conversation != model)
        {
            return;
        }

        await library.MarkViewedAsync(model.ChatId);
        // The same check again after marking the chat viewed, because that await can also outlast
        // a switch.
        if (isDisposed || conversation != model || work is null)
        {
            return;
        }

        await work.RefreshChangesAsync();
    }

    private void Attach(ConversationModel model)
    {
        // The old model is unsubscribed and disposed before the new one's handlers are added, so
        // only one conversation updates the window.
        Detach();
        conversation = model;
        model.Changed += SyncConversation;
        model.Signal += OnSignal;
        SyncConversation();
        SyncLibrary();
    }

    private void Detach()
    {
        if (conversation is not { } model)
        {
            return;
        }

        model.Changed -= SyncConversation;
        model.Signal -= OnSignal;
        model.Dispose();
        conversation = null;
    }

    private void OnSignal(ConversationSignal signal)
    {
        if (isDisposed)
        {
            return;
        }

        // Сводка о созданном чате приходит сразу при запуске, ещё до ответа: этого достаточно,
        // чтобы открыть его, не обрывая идущий ход.
        if (signal is ConversationSignal.TurnStarted && conversation?.ChatId == signal.ChatId)
        {
            // Updating the selection lets the following SyncLibrary highlight the new chat in the
            // sidebar while its turn is still running.
            selectedChatId = signal.ChatId;
        }

        library.HandleAsync(signal);
        SyncLibrary();
        // For the same signal, ScreenTurnEnded runs before TurnFinishedAsync.
        if (signal is ConversationSignal.TurnFinished)
        {
            work?.ScreenTurnEnded?.Invoke(signal.ChatId);
        }

        if (signal is ConversationSignal.TurnFinished)
        {
            work?.TurnFinishedAsync();
        }
    }

    /// <summary>
    /// Список чатов слева, закреплённые группы и поле ввода по текущему состоянию списка.
    /// Названия агентов подставляются в сводки чатов.
    /// </summary>
    private void SyncLibrary()
    {
        if (isDisposed)
        {
            return;
        }

        if (library.User is { } user)
        {
            // An empty name falls back to the email.
            shell.Account = new AccountSummary(
                user.Name.Length > 0 ? user.Name : user.Email, user.Organization?.DisplayName);
        }
        else if (!library.IsLoading && library.Notice is not null)
        {
            // With no user and a failed load that has finished, a placeholder is set only if no
            // account is shown yet, so a known account stays.
            shell.Account ??= new AccountSummary("Учётная запись", null);
        }

        var agents = new Dictionary<string, string>();
        foreach (var agent in library.Agents)
        {
            // TryAdd keeps the first name when an agent id repeats.
            agents.TryAdd(agent.Id, agent.Name);
        }

        var chats = library.Chats.Select(chat => ChatAdapters.Summary(chat, agents)).ToList();
        shell.Groups = ChatSections.Group(chats, selectedChatId, now());
        SyncPinnedGroups();
        // Shown only for an empty list, in this order: loading first, then failure, then plain
        // empty.
        shell.SidebarNote = chats.Count > 0
            ? null
            : library.IsLoading ? "Загрузка…" : library.Notice is null ? "Чатов пока нет" : "Не удалось загрузить чаты";
        SyncComposer();
        SyncNotice();
    }

    /// <summary>
    /// Закреплённое вверху: агенты для нового чата и группа устройств.
    /// </summary>
    private void SyncPinnedGroups()
    {
        var pinned = new List<SidebarGroup>();
        if (library.Agents.Count > 0)
        {
            pinned.Add(new SidebarGroup("Чат с агентом", library.Agents.Select(agent => new SidebarEntry(agent.Id, agent.Name)
            {
                IsAgent = true,
                Avatar = Initial(agent.Name),
                IsSelected = agent.Id == pendingAgentId,
            }).ToArray()));
        }

        // Remembered so OnLocalWorkChanged can tell whether the devices changed.
        shownDevices = work?.Devices ?? [];
        if (DeviceSidebar.Group(shownDevices) is { } boxes)
        {
            pinned.Add(boxes);
        }

        shell.PinnedGroups = pinned;
    }

    private void OnLocalWorkChanged()
    {
        if (isDisposed || work is null)
        {
            return;
        }

        // Боковинку пересобираем, только когда изменилась карта устройств.
        if (!shownDevices.SequenceEqual(work.Devices))
        {
            SyncPinnedGroups();
        }

        // NewChatSuggestions returns one of two static lists, so != compares references and
        // reassigns only when the folder state flips. In agent mode the suggestions stay empty.
        if (pendingAgentId is null && shell.Suggestions != NewChatSuggestions)
        {
            shell.Suggestions = NewChatSuggestions;
        }

        SyncNotice();
    }

    /// <summary>
    /// Окно диалога пересобирается по открытому разговору вместе с его ожидающим вопросом.
    /// </summary>
    private void SyncConversation()
    {
        if (isDisposed)
        {
            return;
        }

        var media = conversation is null ? null : MediaBridgeFor(conversation);
        shell.Messages = conversation is null
            ? []
            : [.. conversation.Messages.Select(message => ChatAdapters.Message(message, media)).OfType<ConversationMessage>()];
        shell.IsLoadingChat = conversation?.Phase.Kind == ConversationPhaseKind.Loading;
        shell.ChatTitle = conversation is { } open
            ? (open.Title.Length == 0 ? "Новый чат" : open.Title)
            : library.Agents.FirstOrDefault(agent => agent.Id == pendingAgentId)?.Name ?? "Новый чат";
        var question = conversation is null
            ? null
            : ChatAdapters.Question(
                conversation.PendingQuestion, conversation.PendingMedia,
                Answer, () => shell.Composer.AttachCommand.Execute(null),
                fileId => stack.MediaLibrary.Content(fileId));
        // The question is replaced only when its id changes. Rebuilding for the same pending
        // question keeps the object already shown.
        if (shell.Question?.Id != question?.Id)
        {
            shell.Question = question;
        }

        shell.HasEarlier = conversation?.HasEarlierMessages ?? false;
        SyncComposer();
        work?.ChatChanged();
        SyncNotice();
    }

    private void SyncComposer()
    {
        var composer = shell.Composer;
        // Reference comparison: the choices are rebuilt only when the library hands out a
        // different list instance.
        if (shownModels != library.Models)
        {
            shownModels = library.Models;
            composer.Models = ChatAdapters.ModelChoices(library.Models);
        }

        composer.ModelId = conversation?.Context.Model ?? library.DefaultModelId;
        // Using != true makes a null conversation, such as an agent chat not yet created, count as
        // writable.
        composer.IsMaskingAvailable = library.CanToggleMasking && conversation?.IsReadOnly != true;
        composer.IsMaskingOn = library.IsMaskingEnabled;
        composer.IsAttachAvailable = conversation?.IsReadOnly != true;
        composer.IsRunning = conversation?.CanStop ?? false;
        composer.IsAwaitingAnswer = conversation is not null
            && (conversation.PendingQuestion is not null || conversation.PendingMedia is not null);
        voiceFeatures?.Sync();
    }

    /// <summary>
    /// Голосовой режим доступен в открытом обычном чате без агента и без папки, пока он
    /// не загружается и открыт не только для чтения.
    /// </summary>
    private bool IsVoiceModeAvailable => conversation is { IsReadOnly: false }
        && conversation.Phase.Kind != ConversationPhaseKind.Loading
        && conversation.Context.AgentId is null
        && conversation.Context.WorkspaceId is null;

    /// <summary>
    /// После речи название в списке меняет сервер, и без перезачитывания список показывал бы
    /// прежнее название до следующего обновления. Перезачитывание не блокирует речь.
    /// </summary>
    private void RefreshChatsForVoice()
    {
        if (!isDisposed)
        {
            _ = library.RefreshChatsAsync();
        }
    }

    private void SyncNotice()
    {
        // Заметка окна сильнее заметки разговора.
        shell.Notice = ownNotice
            ?? conversation?.Notice?.Message
            ?? conversation?.Phase.StatusText
            ?? work?.Notice
            ?? library.Notice?.Message;
    }

    /// <summary>Первая буква имени для значка агента в списке.</summary>
    private static string Initial(string name)
    {
        var trimmed = name.Trim();
        // A whitespace-only name gives "?". For example, "  bob" gives "B".
        return trimmed.Length > 0 ? trimmed[..1].ToUpperInvariant() : "?";
    }

    private void OnEntrySelected(SidebarEntry entry)
    {
        if (!entry.IsChat && !entry.IsAgent)
        {
            return;
        }

        MainChatShown?.Invoke();
        if (entry.IsChat)
        {
            OpenChat(entry.Id);
        }
        else
        {
            StartAgentChat(entry.Id);
        }
    }

    /// <summary>
    /// Отправка или ответ на вопрос разговора: одно поле ввода выполняет обе роли. Пустой
    /// текст при вложениях допустим.
    /// </summary>
    private void Send()
    {
        var composer = shell.Composer;
        var text = composer.Text.Trim();
        // The snapshot is taken before the composer is cleared. Deliver gets this copy, not the
        // live list.
        var files = attachments.ToArray();
        if ((text.Length == 0 && files.Length == 0) || composer.IsUploading)
        {
            return;
        }

        // Returns before anything is cleared, so refused text and attachments stay in the
        // composer.
        if (refusal?.Invoke() is { } reason)
        {
            ownNotice = reason;
            SyncNotice();
            return;
        }

        if (work is { NeedsFolderToStart: true })
        {
            ownNotice = "Выберите папку, с которой будет работать агент.";
            SyncNotice();
            return;
        }

        ownNotice = null;
        if (conversation is { } open)
        {
            composer.Text = "";
            ClearAttachments();
            Deliver(open, text, files);
        }
        else if (pendingAgentId is { } agentId)
        {
            composer.Text = "";
            ClearAttachments();
            _ = SendToAgentAsync(agentId, text, files);
        }
    }

    /// <summary>
    /// Отправка по открытому разговору, в том числе ответ на его ожидающий вопрос. Если
    /// разговор оставил сообщение неотправленным черновиком, текст и вложения возвращаются
    /// в поле ввода, чтобы их не пришлось набирать снова.
    /// </summary>
    private void Deliver(ConversationModel open, string text, IReadOnlyList<UploadedFile> files)
    {
        // Order matters: the folder is bound and the marks are written before Send or Answer, so
        // the turn carries them.
        StartInChosenFolder(open);
        SyncTurnMarks(open);
        open.DismissNotice();
        if (open.PendingQuestion is not null)
        {
            open.Answer(text, files);
        }
        else
        {
            open.Send(text, files);
        }

        // Restores only when the draft is the text just sent, so an older draft is not pulled into
        // the composer. TakeUnsentDraft may still return null, and then nothing comes back.
        if (open.UnsentDraft is { } draft && draft.Text == text)
        {
            var stillUnsent = open.TakeUnsentDraft();
            if (stillUnsent is not null)
            {
                Restore(stillUnsent.Text, stillUnsent.Attachments);
            }
        }

        ShowActivityOfWorkspaceChat(open);
    }

    /// <summary>
    /// К первому сообщению нового чата, где выбрана папка для начала, чат привязывается к ней.
    /// </summary>
    private void StartInChosenFolder(ConversationModel open)
    {
        if (open.Messages.Count == 0 && work?.NewChatWorkspaceId is { } startWorkspace)
        {
            open.Context = open.Context with { WorkspaceId = startWorkspace };
        }
    }

    /// <summary>
    /// Перед каждым ходом в контекст попадают текущая маска и метки устройства: команды и
    /// экран — только для открытого в окне разговора.
    /// </summary>
    private void SyncTurnMarks(ConversationModel open)
    {
        var context = open.Context with { IsMaskingEnabled = library.IsMaskingEnabled };
        // Device and screen marks go only to the conversation shown in the window. In
        // SendToAgentAsync the new model is attached first, so it qualifies.
        if (work is not null && open == conversation)
        {
            var commands = work.Commands;
            // With no screen mark provider, default values go into the context.
            var screen = work.ScreenMark?.Invoke()
                ?? default;
            context = context with
            {
                ShellDeviceId = commands.DeviceId,
                ShellFolderId = commands.FolderId,
                ScreenDeviceId = screen.DeviceId,
                ScreenOff = screen.Off,
            };
        }

        open.Context = context;
    }

    /// <summary>
    /// Чат в папке сразу показывает боковую панель с ходом работы; обычный диалог её не открывает.
    /// </summary>
    private void ShowActivityOfWorkspaceChat(ConversationModel open)
    {
        if (open.Context.WorkspaceId is not null)
        {
            shell.IsInspectorPresented = true;
        }
    }

    private void Restore(string text, IReadOnlyList<UploadedFile> files)
    {
        shell.Composer.Text = text;
        foreach (var file in files)
        {
            Keep(file);
        }
    }

    /// <summary>
    /// Отправка надиктованного: при отказе или без выбранной папки текст остаётся в поле ввода.
    /// </summary>
    private void SendDictated(string dictated)
    {
        // Empty dictation is ignored. Dictated sends carry no attachments, so composer attachments
        // stay where they are.
        var text = dictated.Trim();
        if (isDisposed || text.Length == 0)
        {
            return;
        }

        if (refusal?.Invoke() is { } reason)
        {
            ownNotice = reason;
            SyncNotice();
            KeepDictated(text);
            return;
        }

        if (work is { NeedsFolderToStart: true })
        {
            ownNotice = "Выберите папку, с которой будет работать агент.";
            SyncNotice();
            KeepDictated(text);
            return;
        }

        ownNotice = null;
        if (conversation is { } open)
        {
            DeliverDictated(open, text);
        }
        else if (pendingAgentId is { } agentId)
        {
            _ = SendToAgentAsync(agentId, text, [], isDictated: true);
        }
    }

    private void DeliverDictated(ConversationModel open, string text)
    {
        StartInChosenFolder(open);
        SyncTurnMarks(open);
        // A send that did not go through leaves the message count unchanged, and that is how
        // failure is detected here.
        var sent = open.Messages.Count;
        open.Send(text);
        ShowActivityOfWorkspaceChat(open);
        if (open.Messages.Count != sent)
        {
            return;
        }

        // Сообщение не ушло: черновик разговора снимаю, а текст оставляю в поле ввода.
        open.TakeUnsentDraft();
        KeepDictated(text);
    }

    /// <summary>
    /// Надиктованное дописывается к тексту в поле ввода через пробел.
    /// </summary>
    private void KeepDictated(string text)
    {
        var composer = shell.Composer;
        // For example, composer text "Hello" and dictation "there" give "Hello there".
        composer.Text = composer.Text.Length == 0 ? text : composer.Text + " " + text;
    }

    private async Task AttachAsync(IReadOnlyList<PickedFile> files)
    {
        if (isDisposed || files.Count == 0)
        {
            return;
        }

        var composer = shell.Composer;
        // Captured before the first upload and compared after each one, so a file finishing after
        // a chat switch is dropped instead of joining the new chat.
        var target = conversation;
        var agent = pendingAgentId;
        // While this is true, Send returns without sending, so a message cannot leave with uploads
        // still running.
        composer.IsUploading = true;
        ownNotice = null;
        try
        {
            foreach (var file in files)
            {
                try
                {
                    var bytes = await file.Read();
                    var uploaded = await stack.Files.UploadAsync(
                        file.Name, ContentTypes.For(file.Name), bytes, default);
                    if (isDisposed)
                    {
                        return;
                    }

                    // Если за время выгрузки разговор сменился, вложение не добавляется:
                    // оно ушло бы не в тот разговор.
                    if (target == conversation && agent == pendingAgentId)
                    {
                        Keep(uploaded);
                    }
                }
                catch (Exception exception) when (exception is ApiException or SignedOutException
                    or IOException or UnauthorizedAccessException)
                {
                    if (isDisposed)
                    {
                        return;
                    }

                    // Each failed file overwrites the notice, so only the last failure is named.
                    // The remaining files keep uploading.
                    ownNotice = $"Не удалось загрузить «{file.Name}».";
                }
            }
        }
        finally
        {
            // Also runs on the early return after disposal, so the composer never stays stuck in
            // the uploading state.
            composer.IsUploading = false;
            if (!isDisposed)
            {
                SyncNotice();
            }
        }
    }

    private void Keep(UploadedFile file)
    {
        // Duplicate ids are ignored, so a file that is restored or offered twice shows only once.
        if (attachments.Any(kept => kept.Id == file.Id))
        {
            return;
        }

        attachments.Add(file);
        // The declared content type wins. The file name is used only when the content type is
        // null.
        var isImage = file.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            ?? ContentTypes.IsImage(file.Name);
        shell.Composer.Attachments.Add(new MessageAttachment(file.Id, file.Name, isImage));
    }

    private void OnAttachmentRemoved(MessageAttachment attachment)
    {
        // Only the local list is trimmed here. The composer's own list is left untouched.
        attachments.RemoveAll(file => file.Id == attachment.Id);
    }

    private void ClearAttachments()
    {
        attachments.Clear();
        shell.Composer.Attachments.Clear();
    }

    /// <summary>
    /// Первое сообщение агенту сначала создаёт чат на сервере, затем уходит в новый разговор.
    /// Если пользователь тем временем сменил разговор, отправка не продолжается.
    /// </summary>
    private async Task SendToAgentAsync(
        string agentId, string text, IReadOnlyList<UploadedFile> files, bool isDictated = false)
    {
        ChatInfo created;
        try
        {
            created = await library.NewAgentChatAsync(agentId);
        }
        catch (Exception exception) when (exception is ApiException
            or SignedOutException or InvalidOperationException)
        {
            // On failure, the text comes back only if the window is still on the same agent.
            // Otherwise it would land in another chat's composer.
            if (isDisposed || pendingAgentId != agentId)
            {
                return;
            }

            if (isDictated)
            {
                KeepDictated(text);
            }
            else
            {
                Restore(text, files);
            }
            ownNotice = "Не удалось начать чат с агентом.";
            SyncNotice();
            return;
        }

        if (isDisposed || pendingAgentId != agentId)
        {
            return; // пользователь сменил разговор, пока чат создавался
        }

        // Cleared before Attach, so the syncs it triggers take the title and selection from the
        // new conversation instead of the agent entry.
        pendingAgentId = null;
        selectedChatId = created.Id;
        var model = new ConversationModel(
            created.Id, stack.Chats, stack.Turns, library.DefaultContext(created), isNew: true, needsTitle: true);
        Attach(model);
        work?.ScreenChatCreated?.Invoke(agentId, created.Id);
        if (isDictated)
        {
            DeliverDictated(model, text);
        }
        else
        {
            Deliver(model, text, files);
        }
    }

    private void Answer(string option)
    {
        if (conversation is not { } open)
        {
            return;
        }

        SyncTurnMarks(open);
        open.Answer(option, null);
    }

    /// <summary>
    /// Медиа открытого разговора: файлы из общей галереи, статус видео с сервера и повтор,
    /// привязанный к этому разговору.
    /// </summary>
    private MediaBridge MediaBridgeFor(ConversationModel open) =>
        new((fileId, contentType) => stack.MediaLibrary.Content(fileId, contentType), stack.Media.VideoStatusAsync)
        {
            Retry = (messageId, failedModelId) =>
                new MediaCommand($"{messageId}:{failedModelId}", () => RetryMedia(open, messageId, failedModelId)),
        };

    /// <summary>
    /// Повтор неудавшегося медиа: если окно уже показывает другой разговор, повтор не запускается.
    /// </summary>
    private void RetryMedia(ConversationModel open, string messageId, string? failedModelId)
    {
        if (isDisposed || conversation != open)
        {
            return;
        }

        SyncTurnMarks(open);
        open.RetryMedia(messageId, failedModelId);
    }

    private void Stop()
    {
        // Stops both the conversation's turn and the local work.
        conversation?.Stop();
        work?.Stop();
    }

    private void LoadEarlier()
    {
        if (conversation is { } open)
        {
            _ = open.LoadEarlierAsync();
        }
    }

    private void OnModelChosen(ModelChoice model)
    {
        // The model is remembered even when no conversation is open.
        library.RememberModel(model.Id);
        if (conversation is { } open)
        {
            open.Context = open.Context with { Model = model.Id };
        }
    }

    /// <summary>
    /// Переключение маски: контекст разговора меняется сразу, а после ответа сервера в него
    /// записывается установленное значение.
    /// </summary>
    private void OnMaskingChange(bool isOn)
    {
        // When masking cannot be toggled, neither the context nor the library changes.
        if (!library.CanToggleMasking)
        {
            return;
        }

        if (conversation is { } open)
        {
            open.Context = open.Context with { IsMaskingEnabled = isOn };
        }

        // Not awaited: SetMaskingAsync applies the result when the library call returns.
        _ = SetMaskingAsync(isOn);
    }

    private async Task SetMaskingAsync(bool isOn)
    {
        await library.SetMaskingAsync(isOn);
        if (isDisposed)
        {
            return;
        }

        if (conversation is { } open)
        {
            // Writes back the library's value after the call, so the context ends with what the
            // library holds, which may differ from the requested isOn.
            open.Context = open.Context with { IsMaskingEnabled = library.IsMaskingEnabled };
        }

        SyncLibrary();
    }

    private void OnSuggestionPicked(PromptSuggestion suggestion)
    {
        shell.Composer.Text = suggestion.Prompt;
        if (suggestion.Place is { } place)
        {
            work?.ApplyPlace(place);
        }

        shell.FocusComposer();
    }

    private void OnPinToggled(SidebarEntry entry)
    {
        _ = library.TogglePinAsync(entry.Id);
    }

    private void OnDeleteRequested(SidebarEntry entry)
    {
        _ = DeleteAsync(entry.Id);
    }

    /// <summary>
    /// После удаления открытого чата окно переходит на новый чат.
    /// </summary>
    private async Task DeleteAsync(string chatId)
    {
        await library.DeleteAsync(chatId);
        if (isDisposed)
        {
            return;
        }

        // Switches to a new chat only when the deleted chat was open and is really gone from the
        // list. If deletion left it in the list, it stays open.
        if (conversation?.ChatId == chatId && library.Chats.All(chat => chat.Id != chatId))
        {
            NewChat();
        }
    }

    /// <summary>Источники поиска из разделов приложения.</summary>
    public Func<IReadOnlyList<SearchSource>>? SectionSearchSources { get; set; }

    /// <summary>Выбрано попадание из раздела: его открывает оболочка.</summary>
    public event Action<SearchEntry>? SectionEntryOpened;

    /// <summary>
    /// Глобальный поиск: личные чаты открываются здесь, а попадания из разделов передаются оболочке.
    /// </summary>
    private void OpenSearch()
    {
        // Only one search at a time: a request while one is shown is ignored.
        if (isDisposed || shell.HasSearch)
        {
            return;
        }

        // The search starts as null so the callbacks below can capture it. They only run after the
        // model is built and opened, and by then the variable already holds it.
        GlobalSearchModel? search = null;
        // The query argument is ignored, so every call returns all library chats. Untitled chats
        // get the same fallback title as the window.
        SearchSource chats = new(
            SearchKind.Chats,
            _ => Task.FromResult<IReadOnlyList<SearchEntry>>(
            [
                .. library.Chats.Select(chat => new SearchEntry(
                    SearchKind.Chats,
                    chat.Id,
                    chat.Title.Length == 0 ? "Новый чат" : chat.Title,
                    "Личный чат",
                    chat.UpdatedAt)),
            ]),
            "Личные чаты");

        var sources = new List<SearchSource> { chats };
        foreach (var source in SectionSearchSources?.Invoke() ?? [])
        {
            sources.Add(source);
        }

        search = new GlobalSearchModel(
            sources,
            entry =>
            {
                // Search closes first. Section hits then go to the shell, and chats open here.
                CloseSearch(search!);
                if (entry.Kind != SearchKind.Chats)
                {
                    SectionEntryOpened?.Invoke(entry);
                    return;
                }

                MainChatShown?.Invoke();
                OpenChat(entry.ItemId);
            },
            () => CloseSearch(search!));
        shell.Search = search;
        _ = search.OpenAsync();
    }

    private void CloseSearch(GlobalSearchModel search)
    {
        search?.Close();
        // Clears the shell's search only if it is still this one, so a late close of an older
        // search never removes a newer one.
        if (shell.Search == search)
        {
            shell.Search = null;
        }

        shell.FocusComposer();
    }

    private void Subscribe(ComposerState composer)
    {
        composer.SendRequested += Send;
        composer.StopRequested += Stop;
        composer.ModelChosen += OnModelChosen;
        composer.MaskingChangeRequested += OnMaskingChange;
        composer.FilesOffered += OnFilesOffered;
        composer.AttachmentRemoved += OnAttachmentRemoved;
    }

    private void OnFilesOffered(IReadOnlyList<PickedFile> files)
    {
        _ = AttachAsync(files);
    }

    private void Unsubscribe(ComposerState composer)
    {
        composer.SendRequested -= Send;
        composer.StopRequested -= Stop;
        composer.ModelChosen -= OnModelChosen;
        composer.MaskingChangeRequested -= OnMaskingChange;
        composer.FilesOffered -= OnFilesOffered;
        composer.AttachmentRemoved -= OnAttachmentRemoved;
    }
}
