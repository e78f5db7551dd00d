using Zenvivia.Core.Chat;
using Zenvivia.Core;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Local;

/// <summary>
/// Состояние локального окружения: связь, устройство, доступные папки, заявки,
/// идущие действия агентов и журнал.
/// </summary>
public sealed record LocalEnvironmentState
{
    /// <summary>
    /// These lists start empty, so a state built without setting them returns empty lists, never
    /// null.
    /// </summary>
    private readonly ValueList<WorkspaceFolder> folders = [];
    private readonly ValueList<ApprovalRequest> pendingRequests = [];
    private readonly ValueList<RunningAction> runningActions = [];
    private readonly ValueList<JournalEntry> recentJournal = [];

    /// <summary>
    /// A new state reports a stopped link until one is set.
    /// </summary>
    public LinkState Link { get; init; } = LinkState.Stopped;

    /// <summary>Устройство этого сервера; до входа — null.</summary>
    public DeviceRecord? Device { get; init; }

    /// <summary>Доступные папки.</summary>
    public IReadOnlyList<WorkspaceFolder> Folders
    {
        get => folders;
        init => folders = ValueList.From<WorkspaceFolder>(value);
    }

    /// <summary>Папка этого устройства-экрана;
    /// null — устройства ещё нет (компьютер не подключён к серверу).</summary>
    public WorkspaceFolder? DefaultFolder { get; init; }

    /// <summary>
    /// Defaults to false, so chat commands stay off unless a state turns them on.
    /// </summary>
    public bool AllowsChatCommands { get; init; }

    /// <summary>Ваши заявки на папки.</summary>
    public IReadOnlyList<ApprovalRequest> PendingRequests
    {
        get => pendingRequests;
        init => pendingRequests = ValueList.From<ApprovalRequest>(value);
    }

    /// <summary>Действия агентов, идущие сейчас.</summary>
    public IReadOnlyList<RunningAction> RunningActions
    {
        get => runningActions;
        init => runningActions = ValueList.From<RunningAction>(value);
    }

    /// <summary>
    /// Recent journal entries; like the other lists, empty unless set.
    /// </summary>
    public IReadOnlyList<JournalEntry> RecentJournal
    {
        get => recentJournal;
        init => recentJournal = ValueList.From<JournalEntry>(value);
    }
}

/// <summary>
/// Ошибка команды локального окружения.
/// </summary>
public class LocalEnvironmentException : Exception
{
    public LocalEnvironmentException(string message) : base(message)
    {
    }

    /// <summary>Команда требует, чтобы этот компьютер был подключён к серверу.</summary>
    public static LocalEnvironmentException DeviceNotRegistered() =>
        new LocalEnvironmentException(
            "Этот компьютер ещё не подключён к Нейроключу. Войдите и дождитесь связи с сервером, затем выберите папку.");
}
