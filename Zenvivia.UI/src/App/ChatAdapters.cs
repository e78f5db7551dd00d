/*
 * Converts core chat data into the view types the UI shows, with Russian labels: chat records,
 * model options, messages, media artifacts, pause prompts, tool actions and feed activities.
 * Message is the central path. It picks the text and footnote, builds media items through Media,
 * moves image files into inline media, and maps tool actions through Action. Media either settles
 * an artifact at once through Finished or returns a generating item whose Refresh callback polls
 * video status and then reuses Finished. Action and Step map two different sources onto the same
 * ActionSummary shape. The class keeps no mutable state; its only shared data are two read-only
 * name sets.
 */
using Zenvivia.Core.Chat;
using Zenvivia.Core.ToolActions;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.App;

internal static class ChatAdapters
{
    /// <summary>
    /// An empty title gets a placeholder title. The agent name is null when the chat has no agent
    /// id or when that id is missing from the dictionary.
    /// </summary>
    public static ChatSummary Summary(ChatInfo chat, IReadOnlyDictionary<string, string> agentNames) =>
        new(chat.Id, chat.Title.Length == 0 ? "Новый чат" : chat.Title, chat.UpdatedAt)
        {
            AgentName = chat.AgentId is { } agent ? agentNames.GetValueOrDefault(agent) : null,
            IsRunning = chat.Status.IsActive,
            IsPinned = chat.IsPinned
        };

    public static IReadOnlyList<ModelChoice> ModelChoices(IEnumerable<ChatModelOption> models)
    {
        var choices = new List<ModelChoice>();
        // Keeps only chat-kind models and drops any whose id or owner marks it as an arena entry.
        // The price tier is clamped through PriceTier.
        choices.AddRange(from model in models
            where model.Kind == ChatModelKind.Chat && model.Id != "arena-model" && model.OwnedBy != "arena"
            select new ModelChoice(model.Id, DisplayName(model), PriceTier(model.PriceTier)));
        return choices;
    }

    public static string DisplayName(ChatModelOption model)
    {
        var name = ModelDisplay.Name(model.Name, model.Id);
        // An auto model shows "Авто" only when its resolved name is empty or just repeats the raw
        // id; an auto model with a real name keeps that name.
        return model.IsAuto && (name.Length == 0 || name == model.Id) ? "Авто" : name;
    }

    /// <summary>
    /// Returns null for a message that answered a file pause, so such replies drop out of the
    /// conversation. A model-pause reply shows the chosen model's label, or its id, instead of the
    /// message text.
    /// </summary>
    public static ConversationMessage? Message(ChatMessage message, MediaBridge? media = null)
    {
        var text = message.Text;
        switch (message.PauseReply)
        {
            case PauseReply.File:
                return null;
            case PauseReply.Model model:
                text = model.Label ?? model.Id;
                break;
        }

        // Only cancelled and failed messages get a footnote. A failed message prefers its own
        // failure text over the generic one.
        var footnote = message.State.Kind switch
        {
            MessageStateKind.Cancelled => "Остановлено",
            MessageStateKind.Failed => message.State.Failure ?? "Не удалось получить ответ",
            _ => (string?)null
        };

        // Without a media bridge, links stays null and Media treats every pending artifact as
        // still generating, with no refresh.
        var links = media?.Links(message.Id);
        var media_ = message.Media.Select(artifact => Media(artifact, links)).ToList();

        // Adds a progress placeholder only when no artifact item is already generating, so the
        // message never shows two spinners. The ":progress" suffix keeps its id apart from the
        // artifact ids.
        if (message.MediaInProgress is { } kind && !media_.Any(item => item.IsGenerating))
            media_.Add(new MediaItem(
                message.Id + ":progress",
                Kind(kind),
                MediaState.Generating));

        // Copied to a list because image files may be removed from it below.
        var files = message.Files.ToList();
        if (links is not null)
        {
            // Ids of content already shown, so an image file that is also a media artifact is not
            // added a second time.
            var shown = media_.Select(item => item.Content?.Id).ToHashSet();
            // The set uses the default case-sensitive comparer, so only the exact lowercase
            // extensions listed match.
            foreach (var file in files.Where(file => ImageExtensions.Contains(file.FileExtension) && !shown.Contains(file.FileId)))
                media_.Add(new MediaItem("file:" + file.FileId, MediaItemKind.Image, MediaState.Ready)
                {
                    Content = links.Content(file.FileId, null),
                    FileName = file.Name
                });
            // Removes every image file, including those skipped above because an artifact already
            // shows them. Without links, image files stay in Files and are flagged as images
            // there.
            files.RemoveAll(file => ImageExtensions.Contains(file.FileExtension));
        }

        return new ConversationMessage(
            message.Id,
            message.Role == ChatRole.User ? ChatRole.User : ChatRole.Assistant,
            text)
        {
            Attachments = new List<MessageAttachment>(message.Attachments.Select(file => new MessageAttachment(file.Id, file.Name, file.IsImage))),
            Files = new List<MessageAttachment>(files.Select(file => new MessageAttachment(file.Id, file.Name, ImageExtensions.Contains(file.FileExtension)))),
            Media = media_,
            Actions = new List<ActionSummary>(message.Actions.Select(Action).OfType<ActionSummary>()),
            Footnote = footnote,
            IsStreaming = message.State.Kind == MessageStateKind.Streaming
        };
    }

    /// <summary>
    /// Every media kind other than Video is shown as an image.
    /// </summary>
    static MediaItemKind Kind(MediaKind kind) => kind == MediaKind.Video ? MediaItemKind.Video : MediaItemKind.Image;

    /// <summary>
    /// Builds two retry commands. retryAgain asks Retry with no model. retryAfterFailure reuses the
    /// artifact's model, or is null when its failure class does not allow a retry.
    /// </summary>
    public static MediaItem Media(MediaArtifact artifact, MediaLinks? links)
    {
        var kind = Kind(artifact.Kind);
        var retryAgain = links?.Retry(null);
        var retryAfterFailure = artifact.FailureClass is { } failure && !MediaFailures.AllowsRetry(failure)
            ? null : links?.Retry(artifact.ModelId);

        if (!artifact.IsPending)
            return Finished(artifact, artifact.Id, links?.Content, retryAgain, retryAfterFailure);

        var predictionId = artifact.PredictionId;
        // Without links there is no way to check status, so the item stays generating. With links
        // but no prediction id, the result can never be looked up, so the item is shown as failed.
        if (predictionId is null || links is null)
            return new MediaItem(artifact.Id, kind, links is null ? MediaState.Generating : MediaState.Failed(
                "Не удалось узнать результат генерации. Загляните в чат позже."));

        // The refresh callback returns null while the prediction is still pending. Once it
        // settles, fresh fields override the artifact's fields, and any field that comes back null
        // keeps its old value.
        return new MediaItem(artifact.Id, kind, MediaState.Generating)
        {
            Refresh = new MediaRefresh(predictionId, async cancellation =>
            {
                var fresh = await links.VideoStatus(predictionId, cancellation).ConfigureAwait(false);
                if (fresh.IsPending) return null;
                var settled = artifact with
                {
                    Status = fresh.Status,
                    FileId = fresh.FileId ?? artifact.FileId,
                    Url = fresh.Url ?? artifact.Url,
                    ContentType = fresh.ContentType ?? artifact.ContentType,
                    FailureClass = fresh.FailureClass ?? artifact.FailureClass
                };
                // The retry rule is checked again against the merged failure class, since polling
                // may report a failure the artifact did not have. The item keeps the artifact's
                // id, so the view can swap it in place.
                return Finished(settled, artifact.Id, links.Content, retryAgain, settled.FailureClass is { } failure && !MediaFailures.AllowsRetry(failure) ? null : retryAfterFailure);
            })
        };
    }

    /// <summary>
    /// A failure gets the matching hint and the model-specific retry. A success needs a content
    /// file id and then builds content from it. A result with no file id is shown as a generic
    /// failure that offers the plain retry.
    /// </summary>
    static MediaItem Finished(MediaArtifact artifact, string id, Func<string, string?, MediaContent?>? content, MediaCommand? retryAgain, MediaCommand? retryAfterFailure)
    {
        var kind = Kind(artifact.Kind);
        if (artifact.IsFailed)
            return new MediaItem(id, kind, MediaState.Failed(MediaHint(artifact.FailureClass))) { Retry = retryAfterFailure };

        return artifact.ContentFileId is { } file
            ? new MediaItem(id, kind, MediaState.Ready) { Content = content?.Invoke(file, artifact.ContentType), Retry = retryAgain }
            : new MediaItem(id, kind, MediaState.Failed("Попробуйте ещё раз или измените описание.")) { Retry = retryAgain };
    }

    /// <summary>
    /// A null or unlisted failure class falls back to the same generic hint that Finished uses.
    /// </summary>
    public static string MediaHint(MediaFailureClass? failure) => failure switch
    {
        MediaFailureClass.Moderation => "Запрос отклонён из-за содержания. Измените описание или выберите другую модель.",
        MediaFailureClass.ModelRefused => "Модель не смогла выполнить этот запрос. Выберите другую модель или измените описание.",
        MediaFailureClass.ModelUnavailable => "Эта модель больше недоступна. Выберите другую модель.",
        MediaFailureClass.ProviderOverloaded => "Сервис генерации перегружен. Попробуйте через несколько минут или выберите другую модель.",
        MediaFailureClass.ProviderInternal or MediaFailureClass.ProviderUnreadable => "Сервис генерации вернул ошибку. Попробуйте ещё раз или выберите другую модель.",
        MediaFailureClass.Timeout => "Генерация заняла слишком много времени. Попробуйте ещё раз или выберите другую модель.",
        MediaFailureClass.InputUnavailable => "Не удалось получить исходный файл. Приложите его заново и повторите запрос.",
        MediaFailureClass.StatusUnknown => "Не удалось узнать результат генерации. Загляните в чат позже.",
        MediaFailureClass.Expired => "Результат больше недоступен. Запустите генерацию заново.",
        MediaFailureClass.ResultUnusable => "Генерация завершилась, но результат не удалось сохранить. Попробуйте ещё раз.",
        _ => "Попробуйте ещё раз или измените описание."
    };

    /// <summary>
    /// An agent question takes precedence over a media pause. When both are null the result is
    /// null.
    /// </summary>
    public static PendingQuestion? Question(AgentQuestion? question, MediaPause? media, Action<string> answer, Action attach, Func<string, MediaContent?>? preview = null)
    {
        if (question is not null)
            return new PendingQuestion(question.InterruptId, question.Prompt, QuestionKind.Question, attach)
            {
                Choices = new List<QuestionChoice>(question.Options.Select(option => new QuestionChoice(option, option, answer))),
                AllowsFreeText = question.AllowsFreeText
            };

        if (media is null)
            return null;

        // A model-select pause becomes a video or image model question. Only video models carry a
        // detail line, taken from their generation kind.
        if (media.Kind == MediaPauseKind.MediaModelSelect)
        {
            var isVideo = MediaPauseContent.MediaType(media) == MediaKind.Video;
            return new PendingQuestion(media.InterruptId, media.Prompt ?? "", isVideo ? QuestionKind.VideoModel : QuestionKind.ImageModel, attach)
            {
                Choices = new List<QuestionChoice>(MediaPauseContent.Models(media).Select(model => new QuestionChoice(model.Id, model.Label, answer)
                {
                    Detail = isVideo ? VideoKindTitle(model.Kind) : null,
                    ModelId = model.Id
                }))
            };
        }

        // Any other media pause becomes a file question. Its prompt comes from the pause label,
        // then the pause prompt, then a default based on what file is needed.
        var need = MediaPauseContent.Need(media);
        var prompt = MediaPauseContent.Label(media) ?? media.Prompt ?? FilePrompt(need);
        return new PendingQuestion(media.InterruptId, prompt, QuestionKind.File, attach)
        {
            Choices = new List<QuestionChoice>(MediaPauseContent.Candidates(media)
                .Select((candidate, index) => new QuestionChoice(candidate.FileId, candidate.Label ?? $"Изображение {index + 1}", answer)
                {
                    Preview = preview?.Invoke(candidate.FileId)
                })),
            Skip = MediaPauseContent.SkipAnswer(media) is { } skip ? new QuestionChoice(skip, SkipTitle(need), answer) : null
        };
    }

    /// <summary>
    /// An unknown generation kind gives null, so the model choice shows no detail.
    /// </summary>
    static string? VideoKindTitle(string? kind) => kind switch
    {
        "text_to_video" => "по описанию",
        "image_to_video" => "из изображения",
        "start_end_to_video" => "переход между кадрами",
        "video_editing" => "правка видео",
        _ => null
    };

    static string FilePrompt(string need) => need switch
    {
        "reference_image" => "Приложите изображение-образец",
        "input_video" => "Для этой модели нужно исходное видео",
        "start_image" => "Какое изображение — первый кадр?",
        "end_image" => "Какое изображение — последний кадр?",
        _ => "Нужно выбрать файл"
    };

    static string SkipTitle(string need) => need switch
    {
        "reference_image" => "Без изображения",
        "end_image" => "Без последнего кадра",
        _ => "Пропустить"
    };

    /// <summary>
    /// Actions named here are dropped from the conversation entirely.
    /// </summary>
    static readonly HashSet<string> HiddenTools = ["todo", "ask_user"];
    static readonly HashSet<string> ImageExtensions = ["png", "jpg", "jpeg", "gif", "webp", "heic", "tiff", "bmp"];

    /// <summary>
    /// One tool action as the user sees it.
    /// </summary>
    public static ActionSummary? Action(ToolAction action)
    {
        if (HiddenTools.Contains(action.Name)) return null;
        var detail = action.Detail;
        // Error counts as done, so a failed read or edit still gets the past-tense title.
        var done = action.Status is ToolActionStatus.Done or ToolActionStatus.Error;
        var path = detail?.Path;
        var fileName = path is { Length: > 0 } ? FileName(path) : null;
        var kind = ActionKind.Other;
        // The fallback title for any case below that does not set its own.
        var title = action.Label ?? action.Name;
        var isCode = false;
        string? summary = null;

        switch (action.Name)
        {
            case "bash":
                kind = ActionKind.Command;
                if (detail?.Command is { } command)
                {
                    title = command; isCode = true;
                }
                // A null exit code leaves the detail line empty.
                summary = ExitSummary(detail?.ExitCode);
                break;
            case "read_file":
                kind = ActionKind.Read;
                if (fileName is not null) title = done ? "Прочитал " + fileName : "Читает " + fileName;
                break;
            case "write_file":
                kind = ActionKind.Edit;
                if (fileName is not null) title = done ? "Записал " + fileName : "Записывает " + fileName;
                break;
            case "edit_file":
                kind = ActionKind.Edit;
                if (fileName is not null) title = done ? "Изменил " + fileName : "Изменяет " + fileName;
                break;
            case "grep" or "glob":
                kind = ActionKind.Search;
                // grep and glob share one title that quotes the search pattern.
                if (detail?.Pattern is { } pattern) title = done ? "Искал «" + pattern + "»" : "Ищет «" + pattern + "»";
                break;
            case "git_status" or "git_diff":
                title = "Проверил изменения"; break;
            case "web_search":
                kind = ActionKind.Search;
                if (action.Query is { } query) title = query;
                break;
            case "save_attachment":
                kind = ActionKind.Edit;
                // A saved attachment always gets the past-tense title, whatever its status.
                if (fileName is not null) title = "Сохранил " + fileName;
                break;
            case "generate_image":
                // Phrase picks the third text for every status other than pending, running or
                // done.
                title = Phrase(action.Status, "Создаёт изображение", "Создал изображение", "Создание изображения"); break;
            case "generate_video":
                title = Phrase(action.Status, "Создаёт видео", "Запустил создание видео", "Создание видео"); break;
            case "desktop_exec":
                kind = ActionKind.Command;
                if (detail?.Command is { } shell)
                {
                    title = shell; isCode = true;
                }
                else title = action.Label ?? Phrase(action.Status, "Выполняет команду на компьютере", "Выполнил команду на компьютере", "Не выполнил команду на компьютере");
                summary = ExitSummary(detail?.ExitCode);
                break;
            // A real subfolder is named in the title. For example, "/work/src/" trims to "src" and
            // gives "Смотрит папку src". The paths ".", "/" and "/work" fall through to the
            // generic case below.
            case "desktop_tree" when detail?.Path is { Length: > 0 } folder and not ("." or "/" or "/work") && fileName is not null:
                kind = ActionKind.Read;
                title = Phrase(action.Status, "Смотрит папку " + fileName, "Посмотрел папку " + fileName, "Не посмотрел папку " + fileName); break;
            case "desktop_tree":
                kind = ActionKind.Read;
                title = action.Label ?? Phrase(action.Status, "Смотрит, что лежит в папке", "Посмотрел, что лежит в папке", "Не посмотрел, что лежит в папке"); break;
            case "desktop_read_file":
                kind = ActionKind.Read;
                if (fileName is not null) title = Phrase(action.Status, "Читает " + fileName, "Прочитал " + fileName, "Не прочитал " + fileName);
                break;
            case "desktop_write_file":
                kind = ActionKind.Edit;
                if (fileName is not null) title = Phrase(action.Status, "Записывает " + fileName, "Записал " + fileName, "Не записал " + fileName);
                break;
            default:
                // Screen tools get the Screen kind, preferring the tool's label. Names starting
                // with "mcp" (case-sensitive) become connectors. Anything else stays Other, titled
                // by its label or name.
                if (ScreenTitle(action.Name, done) is { } screen) { kind = ActionKind.Screen; title = action.Label ?? screen; break; }
                if (action.Name.StartsWith("mcp", StringComparison.Ordinal))
                    kind = ActionKind.Connector;
                break;
        }
        // Any status other than pending, running, done or error is shown as denied.
        return new ActionSummary(action.Id, kind, title)
        {
            IsCode = isCode,
            Detail = summary,
            State = action.Status switch
            {
                ToolActionStatus.Pending or ToolActionStatus.Running => ActionState.Running,
                ToolActionStatus.Done => ActionState.Done,
                ToolActionStatus.Error => ActionState.Failed,
                _ => ActionState.Denied
            }
        };
    }

    /// <summary>
    /// An activity item from the feed as a step of the same kind as tool actions.
    /// </summary>
    public static ActionSummary? Step(ActivityItem activity)
    {
        // Maps feed activities onto the same kinds and states as tool actions, so both render as
        // one kind of step.
        var id = activity.Id;
        var kind = activity.Kind switch
        {
            ActivityKind.CommandRun => ActionKind.Command,
            ActivityKind.FileRead => ActionKind.Read,
            ActivityKind.FileWritten => ActionKind.Edit,
            ActivityKind.WebSearch or ActivityKind.SourcesFound => ActionKind.Search,
            ActivityKind.IntegrationUsed or ActivityKind.ToolCall or ActivityKind.ToolLoaded => ActionKind.Connector,
            _ => ActionKind.Other
        };
        return new ActionSummary(id, kind, activity.Title)
        {
            Detail = activity.Description,
            State = activity.Status switch
            {
                ActivityStatus.Pending or ActivityStatus.Running => ActionState.Running,
                ActivityStatus.Done => ActionState.Done,
                ActivityStatus.Error => ActionState.Failed,
                ActivityStatus.Cancelled => ActionState.Denied,
                _ => ActionState.WaitingForApproval
            }
        };
    }

    /// <summary>
    /// Clamps the tier into 0..3, so 5 becomes 3 and -1 becomes 0; a null tier stays null.
    /// </summary>
    static int? PriceTier(long? tier) => tier is { } value ? (int)Math.Clamp(value, 0, 3) : null;

    /// <summary>
    /// For example, exit code 127 gives "завершилось с кодом 127", while 0 gives "выполнено".
    /// </summary>
    static string? ExitSummary(long? exitCode) => exitCode switch
    {
        null => null,
        0 => "выполнено",
        var code => $"завершилось с кодом {code}"
    };

    /// <summary>
    /// Trims trailing separators first so a folder path still yields its last name. For example,
    /// "C:\dir\sub\" gives "sub". A path made only of separators yields an empty name.
    /// </summary>
    static string FileName(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        var slash = trimmed.LastIndexOfAny(['/', '\\']);
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }

    static string Phrase(ToolActionStatus status, string running, string done, string failed) => status switch
    {
        ToolActionStatus.Pending or ToolActionStatus.Running => running,
        ToolActionStatus.Done => done,
        _ => failed
    };

    /// <summary>
    /// Unlisted names return null, which lets Action go on to the mcp check. isFinished is true for
    /// both done and error.
    /// </summary>
    static string? ScreenTitle(string name, bool isFinished) => name switch
    {
        "screen_apps" => isFinished ? "Посмотрел список программ" : "Смотрит список программ",
        "screen_describe" => isFinished ? "Посмотрел окно" : "Смотрит окно",
        "screen_snapshot" => isFinished ? "Снял окно" : "Снимает окно",
        "screen_command" => isFinished ? "Передал команду программе" : "Передаёт команду программе",
        "screen_press" => isFinished ? "Нажал в окне" : "Нажимает в окне",
        "screen_set_text" => isFinished ? "Ввёл текст" : "Вводит текст",
        "screen_pointer" => isFinished ? "Действовал мышью" : "Действует мышью",
        "screen_keys" => isFinished ? "Нажал клавиши" : "Нажимает клавиши",
        _ => null
    };
}
