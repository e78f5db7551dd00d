using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Local;

/// <summary>
/// Переход в чат через Навигацию.
/// </summary>
public sealed record OpenChat
{
    /// <summary>Открыть этот диалог; null — см. <see cref="IsStarted"/>.</summary>
    public string? ChatId { get; init; }

    /// <summary>
    /// Read when ChatId is null, as the ChatId note says.
    /// </summary>
    public bool IsStarted { get; init; }

    /// <summary>Рабочая папка диалога.</summary>
    public string? WorkspaceId { get; init; }

    public bool IsAgentChat { get; init; }

    public bool IsNewAgentChat { get; init; }

    public string? NewAgentId { get; init; }

    public bool IsSectionChat { get; init; }

    public bool IsReadOnly { get; init; }

    public bool IsLoading { get; init; }

    /// <summary>Агент уже пишет в этот диалог.</summary>
    public bool IsResponding { get; init; }

    public string? LastAssistantMessageId { get; init; }

    /// <summary>
    /// Defaults to empty, so Steps can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<ActionSummary> Steps { get; init; } = [];
}
