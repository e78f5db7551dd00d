using System.Globalization;
using System.Text;

namespace Zenvivia.Core.Chat;

/// <summary>
/// One open conversation, usable without a window. It owns the visible messages, the pause the
/// assistant is waiting on, the turn being streamed, and the state that decides what the send
/// button means, so the conversation behaves identically wherever it is shown.
///
/// A conversation is opened once. <see cref="Changed"/> fires
/// whenever anything visible changes, including from the background task that reads a live
/// stream, so the owner decides where to marshal it.
/// </summary>
public sealed class ConversationModel : IDisposable
{
    /// <summary>Messages requested per page, both for the newest page and for scrolling back.</summary>
    public const int PageSize = 15;

    private readonly IChatsService chats;
    private readonly ITurnService turns;
    private readonly TurnStreamer streamer;

    private readonly List<ChatMessage> messages = new();
    /// <summary>
    /// The source sent back to the server for each shown message, keyed by shown identifier; it may
    /// differ from the shown text.
    /// </summary>
    private readonly Dictionary<string, string> rawContent = new(StringComparer.Ordinal);
    /// <summary>
    /// Labels of offered media models by identifier, because an answer returns only the identifier.
    /// </summary>
    private readonly Dictionary<string, string> mediaModelLabels = new(StringComparer.Ordinal);
    private IReadOnlyList<string> excludedMediaModels = Array.Empty<string>();

    private string title = "";
    private ConversationPhase phase = ConversationPhase.Idle;
    private bool hasEarlierMessages;
    private bool isLoadingEarlier;
    private AgentQuestion pendingQuestion;
    private MediaPause pendingMedia;
    private ConversationNotice notice;
    private ConversationDraft unsentDraft;
    private SendContext context;

    private string earlierCursor;
    private ActiveTurn turn;
    private CancellationTokenSource stream;
    /// <summary>
    /// Bumped whenever a stream is replaced, stopped or the model is disposed. Every async
    /// continuation captures it and returns if it has moved on, so a stale reply cannot overwrite
    /// newer state.
    /// </summary>
    private int generation;
    private bool isNew;
    private bool needsTitle;
    private bool isChanged;

    /// <param name="chatId">Existing conversation, or a new identifier that does not exist yet.</param>
    public ConversationModel(string chatId, IChatsService chats, ITurnService turns,
        SendContext? context = null, bool isNew = false, bool needsTitle = false, bool isReadOnly = false,
        ReconnectPolicy? reconnect = null, Func<TimeSpan, CancellationToken, Task>? sleep = null)
    {
        ChatId = chatId;
        this.chats = chats;
        this.turns = turns;
        this.context = context ?? new SendContext("auto");
        this.isNew = isNew;
        this.needsTitle = needsTitle;
        IsReadOnly = isReadOnly;
        streamer = new TurnStreamer(turns, reconnect, sleep);
    }

    /// <summary>Something visible changed; re-read the properties. Raised at most once per state change.</summary>
    public event Action Changed;

    /// <summary>Something about the chat list happened (a turn started or ended).</summary>
    public event Action<ConversationSignal> Signal;

    /// <summary>Identifier of the conversation on the server. A new conversation gets one of its own.</summary>
    public string ChatId { get; }

    /// <summary>True when the conversation cannot be used, for example because no account is signed in.</summary>
    public bool IsReadOnly { get; }

    /// <summary>Title of the conversation; empty until one has been created.</summary>
    public string Title
    {
        get => title;
        private set => Set(ref title, value);
    }

    /// <summary>Messages currently shown, oldest first.</summary>
    public IReadOnlyList<ChatMessage> Messages => messages;

    /// <summary>Where the conversation is in its life cycle.</summary>
    public ConversationPhase Phase
    {
        get => phase;
        private set => Set(ref phase, value);
    }

    /// <summary>True when at least one older page can be loaded.</summary>
    public bool HasEarlierMessages
    {
        get => hasEarlierMessages;
        private set => Set(ref hasEarlierMessages, value);
    }

    /// <summary>True while a request for an older page is being made.</summary>
    public bool IsLoadingEarlier
    {
        get => isLoadingEarlier;
        private set => Set(ref isLoadingEarlier, value);
    }

    /// <summary>The question the assistant is waiting on, if any.</summary>
    public AgentQuestion PendingQuestion
    {
        get => pendingQuestion;
        private set => Set(ref pendingQuestion, value);
    }

    /// <summary>The media generation hold the assistant is waiting on, if any.</summary>
    public MediaPause PendingMedia
    {
        get => pendingMedia;
        private set => Set(ref pendingMedia, value);
    }

    /// <summary>Explanation of the last failure or refusal; absent when there is nothing to say.</summary>
    public ConversationNotice Notice
    {
        get => notice;
        private set => Set(ref notice, value);
    }

    /// <summary>Content of a reply that was never accepted, so that it can be edited and sent again.</summary>
    public ConversationDraft UnsentDraft
    {
        get => unsentDraft;
        private set => Set(ref unsentDraft, value);
    }

    /// <summary>Settings applied to the next own message.</summary>
    public SendContext Context
    {
        get => context;
        // The setter publishes at once, because no other operation follows it.
        set { Set(ref context, value); Publish(); }
    }

    /// <summary>True when a new message could be sent right now.</summary>
    public bool CanSend => phase == ConversationPhase.Idle && !IsReadOnly;

    /// <summary>True when the current response or wait can be cancelled.</summary>
    public bool CanStop => phase.IsResponding || (phase == ConversationPhase.Idle && (pendingQuestion is not null || pendingMedia is not null));

    /// <summary>
    /// True when a media generation can be asked again, which is only offered while a message could
    /// be sent and the assistant is not waiting on a question or a media hold.
    /// </summary>
    public bool CanRetryMedia => CanSend && pendingQuestion is null && pendingMedia is null;

    /// <summary>Removes the current notice without starting any work.</summary>
    public void DismissNotice()
    {
        Notice = null;
        Publish();
    }

    /// <summary>Takes the unsent reply, if there is one, which also removes it from view.</summary>
    public ConversationDraft TakeUnsentDraft()
    {
        var draft = unsentDraft;
        UnsentDraft = null;
        Publish();
        return draft;
    }

    public void Dispose()
    {
        // Invalidates every pending continuation, so none of them changes state or raises events
        // after disposal.
        generation++;
        stream?.Cancel();
        stream = null;
    }

    /// <summary>
    /// Unchanged values raise nothing; Publish later raises Changed once for all changes made.
    /// </summary>
    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        isChanged = true;
    }

    private void Touch() => isChanged = true;

    private void Publish()
    {
        if (!isChanged) return;
        isChanged = false;
        Changed?.Invoke();
    }

    private void Emit(ConversationSignal signal) => Signal?.Invoke(signal);

    // ----------------------------------------------------------------------- loading
    // The chat already appears in the sidebar as soon as the account is known, so the conversation
    // is opened the moment it is selected and this call fills in what is not known yet.

    public async Task LoadAsync(CancellationToken cancellation = default)
    {
        if (phase != ConversationPhase.Idle) return;
        Notice = null;
        if (isNew) { Publish(); return; }

        Phase = ConversationPhase.Loading;
        var current = generation;
        Publish();

        var (page, failure) = await LatestPageAsync(cancellation);
        // The load is abandoned if a stream, a stop or Dispose ran while the page was loading.
        if (generation != current || phase != ConversationPhase.Loading) return;
        Phase = ConversationPhase.Idle;

        if (failure is not null)
        {
            if (failure is not OperationCanceledException) Notice = ConversationNotice.Describing(failure);
            Publish();
            return;
        }

        if (page is not null) Show(page, allowLive: true);

        Publish();
        // Called only after the history is shown, so a turn already running is attached to the
        // message it belongs to.
        await AttachToRunningTurnAsync(cancellation);
    }

    /// <summary>Loads the page that follows the one loaded before it.</summary>
    public async Task LoadEarlierAsync(CancellationToken cancellation = default)
    {
        // Without a cursor there is no next page, even if the flag says so.
        if (!hasEarlierMessages || isLoadingEarlier || earlierCursor is not { } cursor) return;
        IsLoadingEarlier = true;
        Publish();
        try
        {
            var page = await chats.HistoryAsync(ChatId, PageSize, cursor, cancellation);
            // Messages already shown are skipped, in case the newest page overlapped older ones.
            var known = messages.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            var fresh = Convert(page.Messages, false).Where(m => !known.Contains(m.Id)).ToList();
            messages.InsertRange(0, fresh);
            Touch();
            // Inserting older messages can put an assistant hold in front of the first previously
            // shown user message, so its mark is recomputed.
            MarkPauseReplies();
            earlierCursor = page.NextCursor;
            // More pages are offered only when the server also supplied a cursor to reach them.
            HasEarlierMessages = page.HasMore && page.NextCursor is not null;
        }
        catch (ApiException error) when (error.Server?.Status == 409)
        {
            // The stored pages changed between two requests (for example after an edit elsewhere),
            // so the cursor can no longer be trusted. While nothing else is going on, the newest
            // page replaces what is shown.
            earlierCursor = null;
            HasEarlierMessages = false;
            if (phase == ConversationPhase.Idle)
            {
                Publish();
                var latest = (await LatestPageAsync(cancellation)).Page;
                // Rechecked after the await, because a turn may have started while the page
                // loaded.
                if (latest is not null && phase == ConversationPhase.Idle)
                {
                    messages.Clear();
                    Touch();
                    Show(latest, allowLive: true);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Notice = ConversationNotice.Describing(error); }
        finally
        {
            IsLoadingEarlier = false;
            Publish();
        }
    }

    private async Task<(ChatHistoryPage? Page, Exception? Failure)> LatestPageAsync(CancellationToken cancellation)
    {
        try
        {
            return (await chats.HistoryAsync(ChatId, PageSize, null, cancellation), null);
        }
        catch (Exception error)
        {
            return (null, error);
        }
    }

    private void Show(ChatHistoryPage page, bool allowLive)
    {
        Title = page.Chat.Title;
        isNew = false;
        // Values already set locally win; the page only fills in the ones still missing.
        Set(ref context, context with
        {
            ProjectId = context.ProjectId ?? page.Chat.ProjectId,
            WorkspaceId = context.WorkspaceId ?? page.Chat.WorkspaceId,
            AgentId = context.AgentId ?? page.Chat.AgentId,
        });

        var converted = Convert(page.Messages, allowLive);
        // A page that already contains what is shown is one more change to that same conversation,
        // such as the server filling in its model once a message has finished. Replacing from the
        // page's start then only updates values, which view models can do in place instead of
        // throwing away the view of every message above it. Anything the page does not contain is
        // really gone, so it is removed rather than left to linger as a phantom message the next
        // time the conversation is opened.
        var anchor = converted.Count > 0 ? messages.FindIndex(message => message.Id == converted[0].Id) : -1;
        // An anchor of 0 takes the rebuild branch, because the page already starts the list and
        // the cursor must then come from this page.
        if (anchor > 0)
        {
            messages.RemoveRange(anchor, messages.Count - anchor);
            messages.AddRange(converted);
        }
        else
        {
            // The start of the conversation, or an identifier that somehow changed places, so the
            // whole list is rebuilt from the page.
            messages.Clear();
            messages.AddRange(converted);
            earlierCursor = page.NextCursor;
            HasEarlierMessages = page.HasMore && page.NextCursor is not null;
        }
        Touch();

        var kept = messages.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        // Drops raw sources of messages that are no longer shown, so the map never outgrows the
        // list.
        foreach (var key in rawContent.Keys.Where(key => !kept.Contains(key)).ToList()) rawContent.Remove(key);

        // Reply marks must be in place before SyncPause rewrites the last message.
        MarkPauseReplies();
        SyncPause();
    }

    private List<ChatMessage> Convert(IReadOnlyList<StoredMessage> stored, bool allowLive)
    {
        // Only the latest assistant message may be shown as live; earlier ones are always
        // finished.
        var latestAssistant = -1;
        for (var index = 0; index < stored.Count; index++)
            if (stored[index].Role == ChatRole.Assistant) latestAssistant = index;

        // Keys stay unique even if the server ever repeats an identifier, which would otherwise
        // make views that use the identifier as a key misbehave.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var shown = new List<ChatMessage>(stored.Count);
        for (var index = 0; index < stored.Count; index++)
        {
            var message = ChatMessage.FromStored(stored[index],
                "local-" + TurnRequest.NewIdentifier(),
                index == latestAssistant, allowLive);
            if (!seen.Add(message.Id))
            {
                // Example: a second "m1" at index 3 becomes "m1#3". The raw content below is
                // stored under this adjusted identifier.
                message = message with { Id = message.Id + "#" + index.ToString(CultureInfo.InvariantCulture) };
                seen.Add(message.Id);
            }

            rawContent[message.Id] = stored[index].Content;
            shown.Add(message);
        }
        return shown;
    }

    // ----------------------------------------------------------------------- pauses

    /// <summary>
    /// Decides what is still being waited for at the end of the transcript: only a last assistant
    /// message that awaits an answer holds a pause. A locally known question or media hold is kept
    /// while it belongs to that same pause.
    /// </summary>
    private void SyncPause()
    {
        if (messages.Count == 0 || messages[^1] is not { Role: ChatRole.Assistant } waiting || waiting.State != MessageState.AwaitingAnswer)
        {
            PendingQuestion = null;
            PendingMedia = null;
            return;
        }

        var interrupt = waiting.Pause;

        // The locally known question wins while it carries fresher text (options that the stored
        // content could not hold), but never while it belongs to a different pause, which would
        // offer an answer that cannot be matched to anything.
        var local = pendingQuestion;
        // A local question is kept when the stored pause has no interrupt, or has the same
        // interrupt identifier.
        if (local is not null && (interrupt is null || interrupt.InterruptId == local.InterruptId)) waiting = waiting with { Question = local };
        else PendingQuestion = waiting.Question;

        var media = pendingMedia;
        if (media is not null && (interrupt is null || interrupt.InterruptId == media.InterruptId)) waiting = waiting with { MediaPause = media };
        else PendingMedia = waiting.MediaPause;

        // Written back even when unchanged, so the last message always carries the question and
        // media hold that are kept.
        messages[^1] = waiting;
    }

    /// <summary>Keeps the labels of a raised hold, since the chosen option arrives back as nothing but an identifier.</summary>
    private void RememberModels(MediaPause? pause)
    {
        if (pause is null) return;
        foreach (var option in MediaPauseContent.Models(pause)) mediaModelLabels[option.Id] = option.Label;
    }

    /// <summary>
    /// Marks each user message that answers the assistant's earlier media request, because the
    /// reply itself is the work that continues that request.
    /// </summary>
    private void MarkPauseReplies()
    {
        // Starts at 1, because the first message has no earlier assistant message to answer.
        for (var index = 1; index < messages.Count; index++)
        {
            if (messages[index].Role != ChatRole.User) continue;
            var reply = PauseReplyAt(index);
            // Leaves unchanged messages alone, so Touch only runs for a real change.
            if (reply is null || messages[index].PauseReply == reply) continue;
            messages[index] = messages[index] with { PauseReply = reply };
            Touch();
        }
    }

    /// <summary>The stored mark when present, otherwise one recovered from what the user answered.</summary>
    private PauseReply PauseReplyAt(int index)
    {
        var message = messages[index];
        if (message.Attachments.Count == 0 && AnsweredPause(index) is { MediaPauseKind: { } kind, Answer: { } answer })
        {
            if (kind == MediaPauseKind.MediaModelSelect)
                return mediaModelLabels.TryGetValue(answer, out var label) ? new PauseReply.Model(answer, label) : message.PauseReply;
            // A GUID in "D" form or a "__"-prefixed answer is taken as a file answer.
            if (Guid.TryParseExact(answer, "D", out _) || answer.StartsWith("__", StringComparison.Ordinal)) return new PauseReply.File();
        }
        return message.PauseReply;
    }

    /// <summary>The hold the preceding assistant message ended with, when this user message is the answer to it.</summary>
    private PauseState? AnsweredPause(int index)
    {
        if (index <= 0 || messages[index - 1] is not { Role: ChatRole.Assistant } prior) return null;
        if (prior.Pause is not { Answer: { } prefilled } pause) return null;
        // Only a reply that matches the recorded answer counts as the answer to the hold.
        return Normalized(prefilled) == Normalized(messages[index].Text) ? pause : null;
    }

    /// <summary>Case and outer whitespace are the only changes applied to an answer before it is recorded.</summary>
    private static string Normalized(string text) => text.Trim().ToLowerInvariant();

    /// <summary>
    /// Replaces the shown messages with the latest page from the server, which is how changes made
    /// under another account or on another device are picked up. When a message is expected, the
    /// page is only shown once that message is stored and no longer in progress.
    /// </summary>
    private async Task ReconcileAsync(string expecting, bool allowLive = true)
    {
        // Publish runs before the await, so pending changes are not held back while the page
        // loads.
        var current = generation;
        Publish();

        // A failed reload returns no page and leaves what is shown as it is.
        var page = (await LatestPageAsync(CancellationToken.None)).Page;
        if (page is null || generation != current || phase != ConversationPhase.Idle) return;

        if (expecting is not null)
        {
            var stored = page.Messages.FirstOrDefault(item => item.Id == expecting);
            // While the expected message is missing or still in progress, the shown live state is
            // more current than the page.
            if (stored is null || stored.Status == "in_progress") return;
        }

        Show(page, allowLive);
        Publish();
    }

    // ----------------------------------------------------------------------- sending

    /// <summary>
    /// Sends the user's own message, or, when the assistant is waiting on a question or a media option,
    /// sends the answer instead.
    /// </summary>
    public void Send(string text, IReadOnlyList<UploadedFile> attachments = null)
    {
        // While a question or media hold is pending, every send is treated as its answer.
        if (pendingQuestion is not null || pendingMedia is not null) { Answer(text, attachments); return; }

        var files = attachments ?? Array.Empty<UploadedFile>();
        var content = text.Trim();
        if (!CanSend || (content.Length == 0 && files.Count == 0)) return;
        // A plain message clears the models excluded by RetryMedia, so the exclusion applies to
        // one retry only.
        excludedMediaModels = Array.Empty<string>();
        StartTurn(content, files, null, null);
    }

    /// <summary>Sends an answer to the assistant's pending question or media option.</summary>
    public void Answer(string text, IReadOnlyList<UploadedFile> attachments = null)
    {
        var files = attachments ?? Array.Empty<UploadedFile>();
        var content = text.Trim();
        if (!CanSend || (pendingQuestion is null && pendingMedia is null) || (content.Length == 0 && files.Count == 0)) return;

        // A question without free text accepts only one of its options, checked after trimming.
        if (pendingQuestion is { AllowsFreeText: false } pendingSingleChoice &&
            !pendingSingleChoice.Options.Contains(content))
        {
            Notice = new ConversationNotice(ConversationNoticeKind.InvalidAnswer, "Выберите один из предложенных вариантов ответа.");
            Publish();
            return;
        }

        // Files are checked only for a media input request; a text answer to it goes through
        // unchanged.
        if (pendingQuestion is null && pendingMedia is { Kind: MediaPauseKind.MediaInputRequest } mediaPause && files.Count > 0
            && FileAnswerProblem(content, files, MediaPauseContent.Need(mediaPause)) is { } problem)
        {
            Notice = new ConversationNotice(ConversationNoticeKind.InvalidAnswer, problem);
            // The refused answer is kept as a draft, so the user can fix it without reattaching.
            UnsentDraft = new ConversationDraft(content) { Attachments = files };
            Publish();
            return;
        }

        StartTurn(content, files, pendingQuestion, pendingMedia);
    }

    /// <summary>What is wrong with attaching these files to the answer <paramref name="text"/>, by what <paramref name="need"/> asks for; null when attaching them is acceptable.</summary>
    internal static string FileAnswerProblem(string text, IReadOnlyList<UploadedFile> files, string need)
    {
        // Checked in order: file count, then text, then type. A single file with text is refused
        // for its text alone.
        if (files.Count > 1) return "Сейчас нужен один файл: оставьте во вложениях только его.";
        if (text.Length > 0) return "Сейчас нужен только файл: текст к нему не передаётся. Уберите текст и отправьте файл.";
        var contentType = files.FirstOrDefault()?.ContentType?.ToLowerInvariant();
        // A file with no known type is accepted as it is.
        if (contentType is null or { Length: 0 }) return null;
        var image = contentType.StartsWith("image/", StringComparison.Ordinal);
        var video = contentType.StartsWith("video/", StringComparison.Ordinal);
        // Example: "input_video" with "image/png" asks for a video. A need not listed accepts any
        // image or video.
        return need switch
        {
            "input_video" when !video => "Сюда нужно видео: приложите видеофайл.",
            "reference_image" or "start_image" or "end_image" when !image => "Сюда нужно изображение: приложите картинку.",
            _ when !image && !video => "Сюда нужно изображение или видео.",
            _ => null,
        };
    }

    /// <summary>
    /// Re-asks a media generation after its moderation pause, using the same prompt and the same
    /// attachments. The earlier attempt is left as it is, because the work already done (and its
    /// results) stays available there.
    /// </summary>
    public void RetryMedia(string messageId, string excludingModelId = null)
    {
        if (!CanRetryMedia) return;
        var index = messages.FindIndex(message => message.Id == messageId);
        if (index < 0 || MediaRequest(index) is not { } source) return;
        // The hold refused the work under one model, so retrying under that model again would only
        // ask for the same moderation again; a different one is offered in its place.
        excludedMediaModels = excludingModelId is null ? Array.Empty<string>() : new[] { excludingModelId };
        // Only attachments that still have a stored file identifier can be sent again; the rest
        // are dropped.
        var files = source.Attachments.Where(attachment => attachment.FileId is not null)
            .Select(attachment => new UploadedFile(attachment.FileId, attachment.Name) { ContentType = attachment.MimeType, ThumbnailFileId = attachment.ThumbnailFileId })
            .ToList();
        StartTurn(source.Text, files, null, null);
    }

    /// <summary>The user message that started the assistant request ending at <paramref name="index"/>.</summary>
    private ChatMessage? MediaRequest(int index)
    {
        for (var cursor = index - 1; cursor >= 0; cursor--)
        {
            var message = messages[cursor];
            // Skips replies to holds, so the search reaches the message that started the request.
            if (message.Role != ChatRole.User || message.PauseReply is not null || AnsweredPause(cursor) is not null) continue;
            // The nearest plain user message decides; an empty one ends the search without a
            // result.
            return message.Text.Length > 0 || message.Attachments.Count > 0 ? message : null;
        }
        return null;
    }

    private void StartTurn(string text, IReadOnlyList<UploadedFile> files, AgentQuestion? question, MediaPause? media)
    {
        // A question's interrupt is preferred when both are present.
        var interrupt = question?.InterruptId ?? media?.InterruptId;
        var requestId = TurnRequest.NewIdentifier();

        // An answer to a pause carries no attachments of its own.
        var attachments = interrupt is not null
            ? (IReadOnlyList<ContentAttachment>)Array.Empty<ContentAttachment>()
            : files.Select(file => ContentAttachment.From(file)).ToList();

        var content = text;
        var resumedAttachments = attachments;
        PauseReply? resumedModel = null;
        MediaKind? resumedKind = null;
        if (question is null && media is not null)
        {
            if (media.Kind == MediaPauseKind.MediaModelSelect)
            {
                // Text that matches no offered model is still sent, but without a model mark or an
                // expected media kind.
                if (MediaPauseContent.Models(media).FirstOrDefault(choice => choice.Id == text) is { } choice)
                {
                    resumedModel = new PauseReply.Model(choice.Id, choice.Label);
                    resumedKind = MediaPauseContent.MediaType(media);
                }
            }
            else if (files.Count == 1 && text.Length == 0)
            {
                var file = files[0];
                content = file.Id;
                resumedAttachments = files.Select(attachment => ContentAttachment.From(attachment)).ToList();
            }
            else if (files.Count == 0 && (text == MediaPauseContent.SkipAnswer(media) || MediaPauseContent.Candidates(media).Any(candidate => candidate.FileId == text)))
            {
                resumedModel = new PauseReply.File();
            }
        }

        var turn = TurnMessage.User(content, resumedAttachments);
        var request = new TurnRequest(ChatId, context.Model) { RequestId = requestId };
        // The whole shown transcript is sent with each turn, using raw sources where they are
        // known.
        request.Messages = messages.Select(TurnMessageOf).Append(turn).ToArray();
        request.Metadata = new TurnMetadata
        {
            IsMaskingEnabled = context.IsMaskingEnabled,
            IsWebSearchEnabled = context.IsWebSearchEnabled,
            ProjectId = context.ProjectId,
            WorkspaceId = context.WorkspaceId,
            AgentId = context.AgentId,
            InterruptId = interrupt,
            ExcludedMediaModels = excludedMediaModels,
            ScreenDeviceId = context.ScreenDeviceId,
            ScreenOff = context.ScreenOff,
            ShellDeviceId = context.ShellDeviceId,
            ShellFolderId = context.ShellFolderId,
        };
        // File identifiers are sent even for an answer, whose shown message carries no
        // attachments.
        request.FileIds = files.Select(file => file.Id).ToArray();

        // The question being answered is closed while the answer is sent; it is reopened if the
        // answer is refused.
        string supersededPause = null;
        // The pause is closed locally now; Discard reopens it through AnsweredMessageId if the
        // answer is refused.
        if (interrupt is not null && messages.Count > 0 && messages[^1].State == MessageState.AwaitingAnswer)
        {
            supersededPause = messages[^1].Id;
            messages[^1] = messages[^1] with { State = MessageState.Complete, Question = null, MediaPause = null };
        }

        // A local identifier that lasts until the reload after the turn replaces it with the
        // stored message.
        var userMessage = new ChatMessage("user:" + requestId, ChatRole.User, text){ Attachments = attachments, PauseReply = resumedModel };
        // Stores what was sent, which for a file answer is the file identifier rather than the
        // shown text.
        rawContent[userMessage.Id] = turn.Content;
        var accumulator = new TurnAccumulator(context.Model) { ExpectedMedia = resumedKind };
        messages.Add(userMessage);
        // The assistant row uses the request identifier, the MessageId that Show later looks up.
        messages.Add(accumulator.Message(requestId, MessageState.Streaming));
        Touch();

        this.turn = new ActiveTurn(requestId, accumulator)
        {
            UserMessageId = userMessage.Id,
            Draft = new ConversationDraft(text){Attachments = files},
            AnsweredQuestion = question,
            AnsweredMedia = media,
            AnsweredMessageId = supersededPause,
        };
        PendingQuestion = null;
        PendingMedia = null;
        Notice = null;
        UnsentDraft = null;
        Phase = ConversationPhase.Responding;
        isNew = false;

        // Only the first sent message names the conversation; blank text gives no title and skips
        // the rename.
        var newTitle = needsTitle ? TitleFrom(text) : null;
        needsTitle = false;
        Publish();

        Consume(async cancellation =>
        {
            if (newTitle is not null)
            {
                // A failed rename is ignored, so the reply is still streamed.
                try { await chats.RenameAsync(ChatId, newTitle, cancellation); }
                catch (Exception) { }
            }
            return streamer.StartAsync(request, cancellation);
        });
    }

    /// <summary>
    /// The reconstructed source of a stored message when it is not plain text, otherwise the plain
    /// text itself, since that is all that was ever sent.
    /// </summary>
    private TurnMessage TurnMessageOf(ChatMessage message)
        => new(message.Role, rawContent.GetValueOrDefault(message.Id, message.Text));

    private static string TitleFrom(string text)
    {
        var firstLine = text.Split(new[] { '\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029' },
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // A text element (an emoji, or a letter with combining marks) must survive whole, so the
        // cut is by elements rather than by index of the underlying characters.
        var enumerator = StringInfo.GetTextElementEnumerator(firstLine);
        var truncated = new StringBuilder();
        // Example: a first line of 80 text elements keeps its first 60.
        for (var count = 0; count < 60 && enumerator.MoveNext(); count++) truncated.Append(enumerator.GetTextElement());
        var title = TextRules.TrimSpaces(truncated.ToString());
        return title.Length > 0 ? title : null;
    }

    // ----------------------------------------------------------------------- streaming

    /// <summary>Reads a stream in the background, cancelling any stream read before it.</summary>
    private void Consume(Func<CancellationToken, Task<IAsyncEnumerable<TurnUpdate>>> open)
    {
        // Bumping generation first makes the previous ReadAsync drop its next update and skip its
        // finish or failure handling, even if it ignores the cancellation.
        generation++;
        stream?.Cancel();

        var reading = new CancellationTokenSource();
        stream = reading;
        ReadAsync(open, generation, reading);
    }

    private async Task ReadAsync(Func<CancellationToken, Task<IAsyncEnumerable<TurnUpdate>>> open, int current,
        CancellationTokenSource reading)
    {
        var cancellation = reading.Token;
        // Returns control before anything else runs, so Consume and the caller finish before the
        // stream is opened.
        await Task.Yield();
        try
        {
            var stream = await open(cancellation);
            await foreach (var update in stream.WithCancellation(cancellation))
            {
                // Checked per update, because a newer stream may already own the shown turn while
                // this one still delivers buffered events.
                if (generation != current) return;
                Apply(update);
                Publish();
            }

            if (cancellation.IsCancellationRequested) return;
            await FinishTurnAsync(current);
        }
        catch (Exception error)
        {
            // A cancelled read is the result of Stop, Dispose or a newer stream, and each of those
            // has already settled the state itself.
            if (cancellation.IsCancellationRequested || error is OperationCanceledException) return;
            await FailTurnAsync(error, current);
        }
        finally
        {
            Publish();
        }
    }

    private void Apply(TurnUpdate update)
    {
        // Updates that arrive after the turn was cleared by a finish, failure or stop are ignored.
        if (turn is null) return;
        switch (update)
        {
            case TurnUpdate.Event { Value: var evt } :
                turn.Accumulator.Apply(evt);
                if (evt is TurnEvent.Started) Emit(new ConversationSignal.TurnStarted(ChatId));
                break;
            case TurnUpdate.Reconnecting waiting:
                Phase = ConversationPhase.Reconnecting(waiting.Attempt, waiting.MaxAttempts);
                break;
            case TurnUpdate.Reconnected:
                Phase = ConversationPhase.Responding;
                break;
            // The stream replays the turn from its start, so what was accumulated is dropped to
            // avoid doubling it.
            case TurnUpdate.Restarted:
                turn.Accumulator.Reset();
                break;
        }

        Show(turn, MessageState.Streaming);
    }

    /// <summary>Replaces the shown row of an active turn with its current content.</summary>
    private void Show(ActiveTurn active, MessageState state)
    {
        // The row is found by identifier rather than remembered by position, because the page
        // reconciliation that can run meanwhile rebuilds the list and could move it.
        var index = messages.FindLastIndex(shown => shown.Id == active.MessageId);
        // The row may have been removed by a reload, and then nothing is shown.
        if (index < 0) return;
        var message = active.Accumulator.Message(active.MessageId, state);
        if (messages[index] != message)
        {
            messages[index] = message;
            Touch();
        }
        // Always refreshed, so the next request sends what has been received so far.
        rawContent[active.MessageId] = active.Accumulator.Content;
    }

    private async Task FinishTurnAsync(int current)
    {
        // Only the stream that still owns the turn may finish it.
        if (generation != current || turn is not { } finished) return;
        var accumulator = finished.Accumulator;
        turn = null;
        stream = null;
        Phase = ConversationPhase.Idle;

        switch (accumulator.End)
        {
            // Returns here, so TurnFinished is raised once on this path and the generic reload
            // below is skipped.
            case TurnEnd.Duplicate:
            case TurnEnd.Accepted:
                // Superseded by the message the server actually recorded, which is reloaded so
                // that identifiers, timestamps, and titles match what every other client sees.
                messages.RemoveAll(message => message.Id == finished.MessageId);
                Touch();
                Emit(new ConversationSignal.TurnFinished(ChatId));
                await ReconcileAsync(null);
                // After the reload, a turn already started elsewhere is followed.
                await AttachToRunningTurnAsync(CancellationToken.None);
                return;

            case TurnEnd.Cancelled:
                Show(finished, MessageState.Cancelled);
                break;

            case TurnEnd.AwaitingConfirmation:
                Show(finished, MessageState.Complete);
                Notice = new ConversationNotice(ConversationNoticeKind.Refused,
                    "Сценарий ждёт подтверждения рисков. Подтвердить запуск можно в веб-версии.");
                break;

            default:
                // A pending question or hold outranks a failure reported in the same turn.
                if (accumulator.Question is not null || accumulator.MediaPause is not null)
                {
                    PendingQuestion = accumulator.Question;
                    PendingMedia = accumulator.MediaPause;
                    RememberModels(accumulator.MediaPause);
                    Show(finished, MessageState.AwaitingAnswer);
                }
                else if (accumulator.Failure is { } failure)
                {
                    Show(finished, MessageState.Failed(failure));
                    Notice = new ConversationNotice(ConversationNoticeKind.Failed, failure);
                }
                else
                {
                    Show(finished, MessageState.Complete);
                }
                break;
        }

        Emit(new ConversationSignal.TurnFinished(ChatId));

        // A question, cancellation, or failure must be shown even if the live connection missed the
        // final event, so every outcome also asks the server rather than trusting this client alone.
        await ReconcileAsync(accumulator.ServerMessageId ?? finished.MessageId);
    }

    private async Task FailTurnAsync(Exception error, int current)
    {
        if (generation != current || turn is not { } failed) return;
        turn = null;
        stream = null;
        Phase = ConversationPhase.Idle;

        // A refused turn was never accepted, so its rows are removed and its prompt and draft are
        // restored.
        if (error is TurnRefusalException refused)
        {
            var refusal = refused.Refusal;
            Discard(failed);
            Notice = ConversationNotice.Describing(refusal);
            switch (refusal)
            {
                case TurnRefusal.ChatBusy:
                    // The attached request then shows the turn that is actually running.
                    await AttachToRunningTurnAsync(CancellationToken.None);
                    return;

                case TurnRefusal.InterruptNotFound:
                case TurnRefusal.InterruptAlreadyResolved:
                case TurnRefusal.PauseExpired:
                    // Asking it again could never be accepted, so the prompt is retired with the
                    // message it belonged to. The usual reload then restores the real state.
                    PendingQuestion = null;
                    PendingMedia = null;
                    if (failed.AnsweredMessageId is { } ended)
                    {
                        var index = messages.FindLastIndex(message => message.Id == ended);
                        if (index >= 0)
                        {
                            messages[index] = messages[index] with { State = MessageState.Complete, Question = null, MediaPause = null };
                            Touch();
                        }
                    }
                    await ReconcileAsync(null);
                    await AttachToRunningTurnAsync(CancellationToken.None);
                    return;

                // Other refusals keep the restored draft and notice only, without reloading.
                default:
                    return;
            }
        }

        if (error is SignedOutException)
        {
            // A reply the server admitted keeps its partial content; one that was never admitted
            // is removed.
            if (failed.Accumulator.IsAdmitted) Show(failed, MessageState.Failed(ConversationNotice.SignInRequired.Message));
            else Discard(failed);
            Notice = ConversationNotice.SignInRequired;
            return;
        }

        if (error is ApiException { Connection: not null })
        {
            // The network gave out, so whatever was received stays shown as a failed reply
            // rather than being discarded.
            var admitted = failed.Accumulator.IsAdmitted;
            var failure = admitted
                ? "Связь с ответом прервалась. Показан полученный фрагмент; ответ мог продолжиться на сервере."
                : "Не удалось узнать, принята ли отправка. Откройте чат заново, чтобы проверить.";

            Show(failed, MessageState.Failed(failure));
            Notice = new ConversationNotice(ConversationNoticeKind.ConnectionLost, failure);
            Emit(new ConversationSignal.TurnFinished(ChatId));
            return;
        }

        var described = ConversationNotice.Describing(error);
        Show(failed, MessageState.Failed(described.Message));
        Notice = described;
        Emit(new ConversationSignal.TurnFinished(ChatId));
    }

    /// <summary>Removes a turn that never started and brings the waiting prompt back.</summary>
    private void Discard(ActiveTurn discarded)
    {
        messages.RemoveAll(message => message.Id == discarded.MessageId || message.Id == discarded.UserMessageId);
        Touch();
        rawContent.Remove(discarded.MessageId);
        if (discarded.UserMessageId is { } user) rawContent.Remove(user);

        // Restores exactly what the user typed and attached, so it can be edited and sent again.
        UnsentDraft = discarded.Draft;
        PendingQuestion = discarded.AnsweredQuestion;
        PendingMedia = discarded.AnsweredMedia;

        // Brings back the hold that StartTurn closed for this answer.
        if (discarded.AnsweredMessageId is { } ended)
        {
            var index = messages.FindLastIndex(message => message.Id == ended);
            if (index >= 0)
                messages[index] = messages[index] with
                {
                    State = MessageState.AwaitingAnswer,
                    Question = discarded.AnsweredQuestion,
                    MediaPause = discarded.AnsweredMedia,
                };
        }
    }

    // ----------------------------------------------------------------------- attaching

    /// <summary>
    /// Attaches to whatever the conversation is already doing, which is how work started on
    /// another device is followed.
    /// </summary>
    private async Task AttachToRunningTurnAsync(CancellationToken cancellation)
    {
        var generationAtStart = generation;
        Publish();

        CurrentTurn current;
        // Any failure is reported and leaves the conversation idle with what it already shows.
        try { current = await turns.CurrentAsync(ChatId, cancellation); }
        catch (OperationCanceledException) { return; }
        catch (SignedOutException)
        {
            Notice = ConversationNotice.SignInRequired;
            Publish();
            return;
        }
        catch (Exception)
        {
            Notice = new ConversationNotice(ConversationNoticeKind.StatusUnknown, "Не удалось проверить, идёт ли ответ. Откройте чат заново, чтобы повторить.");
            Publish();
            return;
        }

        // Abandoned if a local turn or stop started while the status was requested.
        if (generation != generationAtStart || phase != ConversationPhase.Idle) return;

        // Example: chat "c1" with run "c1:m7" gives message "m7".
        var messageId = current.IsActive ? current.MessageId ?? MessageIdFromRun(current.RunId) : null;
        if (messageId is null)
        {
            // The status says nothing is running, but the shown message was left open, which
            // happens when the turn ended while this screen was disconnected without its final
            // event being delivered.
            if (messages.Count > 0 && messages[^1].State == MessageState.Streaming)
                await ReconcileAsync(null, allowLive: false);
            return;
        }

        // Server values win; a local one is kept only when the server reports none.
        if (current.Status == CurrentTurnStatus.AwaitingClarification)
        {
            PendingQuestion = current.PendingQuestion ?? pendingQuestion;
            PendingMedia = current.PendingMedia ?? pendingMedia;
            // Reads the field just assigned, so labels come from the hold now pending.
            RememberModels(pendingMedia);
            var index = messages.FindLastIndex(message => message.Id == messageId);
            if (index >= 0)
            {
                messages[index] = messages[index] with { State = MessageState.AwaitingAnswer, Question = pendingQuestion, MediaPause = pendingMedia };
                Touch();
            }
            Publish();
            return;
        }

        var existing = messages.FindLast(message => message.Id == messageId);
        // An auto-chosen model is restored as "auto" plus the model it picked, so the row keeps
        // showing both.
        var accumulator = new TurnAccumulator(existing?.IsAutoModel == true ? "auto" : existing?.Model);
        if (existing?.IsAutoModel == true && existing.Model is not null)
            accumulator.Apply(new TurnEvent.ModelSelected(existing.Model));

        // Earlier events are not replayed, only those received after the attachment, so the
        // visible content is seeded by hand and the rest is then added as events arrive.
        if (current.LastEventId is not null)
            accumulator.Seed(current.PartialContent ?? current.PartialText ?? "");

        // A turn started elsewhere may not be in the loaded page yet, so its row is added.
        if (existing is null)
        {
            messages.Add(accumulator.Message(messageId, MessageState.Streaming));
            Touch();
        }

        var active = new ActiveTurn(messageId, accumulator);
        turn = active;
        PendingQuestion = null;
        PendingMedia = null;
        Phase = ConversationPhase.Responding;
        Show(active, MessageState.Streaming);
        Publish();

        Consume(reading => Task.FromResult(streamer.AttachAsync(ChatId, current.LastEventId, reading)));
    }

    private string MessageIdFromRun(string runId)
    {
        // Run identifiers that do not start with this chat's identifier and a colon yield no
        // message.
        if (runId is null || !runId.StartsWith(ChatId + ":", StringComparison.Ordinal)) return null;
        var messageId = runId[(ChatId.Length + 1)..];
        return messageId.Length > 0 ? messageId : null;
    }

    // ----------------------------------------------------------------------- stopping

    public void Stop()
    {
        // CanStop also covers an idle conversation waiting on a question or media hold.
        if (!CanStop) return;

        // Bumped so the running stream's continuations return without finishing or failing the
        // turn.
        generation++;
        var current = generation;
        stream?.Cancel();
        stream = null;

        if (turn is { } active)
        {
            turn = null;
            Show(active, MessageState.Cancelled);
        }
        else if (messages.Count > 0 && messages[^1].State == MessageState.AwaitingAnswer)
        {
            messages[^1] = messages[^1] with { State = MessageState.Cancelled, Question = null, MediaPause = null };
            Touch();
        }

        // Send stays unavailable until the server has been told to cancel.
        Phase = ConversationPhase.Stopping;
        Publish();
        FinishStopAsync(current);
    }

    private async Task FinishStopAsync(int current)
    {
        await Task.Yield();
        // A failed cancel is ignored; the reload below then shows what the server kept.
        try { await turns.CancelAsync(ChatId, CancellationToken.None); }
        catch (Exception) { }
        // A newer stream or Dispose during the cancel request leaves the state to that work.
        if (generation != current || phase != ConversationPhase.Stopping) return;

        Phase = ConversationPhase.Idle;
        PendingQuestion = null;
        PendingMedia = null;
        Emit(new ConversationSignal.TurnFinished(ChatId));
        // Reloaded without live rows, because the turn was just cancelled.
        await ReconcileAsync(null, allowLive: false);
        Publish();
    }

    private sealed class ActiveTurn
    {
        public ActiveTurn(string messageId, TurnAccumulator accumulator)
        {
            MessageId = messageId;
            Accumulator = accumulator;
        }

        public string MessageId { get; }
        public TurnAccumulator Accumulator { get; }
        /// <summary>
        /// Null for a turn attached from elsewhere, which has no local user row.
        /// </summary>
        public string UserMessageId { get; init; }
        public ConversationDraft Draft { get; init; }
        public AgentQuestion AnsweredQuestion { get; init; }
        public MediaPause AnsweredMedia { get; init; }
        /// <summary>
        /// The message whose pause this turn answered, reopened if the answer is refused.
        /// </summary>
        public string AnsweredMessageId { get; init; }
    }
}
