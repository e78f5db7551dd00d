namespace Zenvivia.UI.Screen;

using Zenvivia.Core.Chat;
using Zenvivia.Core.Screen;

/// <summary>Строка таблицы приложений, разрешённых к демонстрации экрана.</summary>
public sealed record ScreenAppRow(string Id, string Name, ScreenAccessLevel Level, string? Path = null,
    bool IsInstalled = true, string? ClosedReason = null)
{
    /// <summary>Приложение не найдено на компьютере: ему нельзя назначить никакого уровня.</summary>
    public bool IsMissing => !IsInstalled;

    /// <summary>True: уровень настраивает протокол, а не пользователь.</summary>
    public bool IsClosed => ClosedReason is not null;

    /// <summary>Краткая приписка для третьего столбца.</summary>
    public string? Remark => ClosedReason is null ? IsInstalled ? null : "Программа не найдена на этом компьютере" : ScreenWords.Sentence(ClosedReason);

    /// <summary>
    /// True when either remark applies; a closed reason takes precedence over the not-installed
    /// text, so a closed app that is also missing shows only its closed reason.
    /// </summary>
    public bool HasRemark => Remark is not null;

    /// <summary>
    /// Title text for the row's current access level.
    /// </summary>
    public string LevelTitle => ScreenAccessLevels.Title(Level);
}

/// <summary>
/// Строка журнала новых программ: приложение догадались показывать по истории обучения.
/// </summary>
public sealed record ScreenAppCandidate(string Id, string Name, string? Path = null, string? ClosedReason = null)
{
    public bool IsClosed => ClosedReason is not null;

    /// <summary>
    /// Always the opposite of IsClosed: a candidate the protocol has closed cannot be added.
    /// </summary>
    public bool CanAdd => ClosedReason is null;

    public string? Remark => ClosedReason is null ? null : ScreenWords.Sentence(ClosedReason);
}

/// <summary>Снимок страницы для отрисовки.</summary>
public sealed record ScreenSettingsState
{
    /// <summary>Почему страница недоступна; null — доступна.</summary>
    public string? UnavailableReason { get; init; }

    public bool IsEnabled { get; init; }

    public bool AllowsAllApps { get; init; }

    /// <summary>
    /// Defaults to View, so a state built without this value lets all apps only be looked at.
    /// </summary>
    public ScreenAccessLevel AllAppsLevel { get; init; } = ScreenAccessLevel.View;

    /// <summary>
    /// Empty rather than null, so the page can enumerate the list without null checks.
    /// </summary>
    public IReadOnlyList<ScreenAppRow> Apps { get; init; } = Array.Empty<ScreenAppRow>();

    public IReadOnlyList<ScreenAppCandidate> Candidates { get; init; } = Array.Empty<ScreenAppCandidate>();

    /// <summary>Сообщение от протокола; null — всё хорошо.</summary>
    public string? Notice { get; init; }
}

/// <summary>Состояние кнопки вывода экрана в окне чата.</summary>
public sealed record ScreenChoice(ScreenChoiceState State = ScreenChoiceState.Hidden, bool IsOn = false,
    ScreenOffReason? OffReason = null, string? Hint = null)
{
    public static readonly ScreenChoice Hidden = new(ScreenChoiceState.Hidden);

    /// <summary>
    /// IsOn is always false here, so an unavailable button never shows as switched on.
    /// </summary>
    public static ScreenChoice Unavailable(string hint, ScreenOffReason? offReason = null) =>
        new(ScreenChoiceState.Unavailable, IsOn: false, offReason, hint);
}
