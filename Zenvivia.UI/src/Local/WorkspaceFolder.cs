namespace Zenvivia.UI.Local;

/// <summary>
/// IsSandboxed is true for every mode except Full, so any FolderMode value added later counts as
/// sandboxed.
/// </summary>
public static class FolderModes
{
    /// <summary>Режим, при котором действие идёт в песочнице, а не в «Полный доступ».</summary>
    public static bool IsSandboxed(this FolderMode mode) => mode != FolderMode.Full;
}

/// <summary>
/// Папка на компьютере, которая доступна ИИ через агент, и через какие дырки он может
/// в неё выходить.
/// </summary>
/// <param name="WorkspaceId">Канал, который видит эту папку. Пустая строка — папка по умолчанию.</param>
/// <param name="Path">Нормализованный путь; на сервер не уходит никогда.</param>
/// <param name="Network">
/// Что агент может делать с интернетом на этой папке. <c>null</c> — на этом компьютере нет
/// песочницы, которая умеет ограничивать сеть: ставить здесь тех же трёх вариантов, но без
/// красного флага, было бы враньём.
/// </param>
public sealed record WorkspaceFolder(
    string WorkspaceId,
    string Name,
    string Path)
{
    /// <summary>
    /// A folder created without an explicit mode asks first.
    /// </summary>
    public FolderMode Mode { get; init; } = FolderMode.Ask;
    /// <summary>
    /// Stays null unless set: no sandbox here can restrict the network.
    /// </summary>
    public NetworkAccess? Network { get; init; }
    /// <summary>
    /// Unset means default(DateTimeOffset), not the creation time.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; }
}

/// <summary>
/// «Папка по умолчанию» — то, что в прежней версии было одним предохранителем на весь агент
/// и осталось на месте обычных чатов. Человек выключает её сам; когда выключена, в обычных
/// чатах агент ничего не делает, как будто этого раздела нет.
/// </summary>
public static class DefaultFolder
{
    /// <summary>Пустой id — канал <c>agent:</c>. Не спутать с «папка скрыта из окна»: та живёт в окне.</summary>
    public const string WorkspaceId = "";

    public const string Title = "Папка по умолчанию";

    public const string SwitchedOff =
        "Команды в обычных чатах на этом компьютере выключены. Включить их может только человек — "
        + "в настройках приложения Нейроключ, на вкладке «Папки».";

    /// <summary>Действия агента, которые относятся к папке по умолчанию.</summary>
    public static IReadOnlySet<string> Actions { get; } = new HashSet<string>
    {
        "exec", "tree", "read_file", "write_file", "diff",
        "usage", "stop",
    };

    /// <summary>
    /// Lists every FolderMode value in declaration order, so a new enum member shows up here
    /// without edits.
    /// </summary>
    public static IReadOnlyList<FolderMode> Modes { get; } = Enum.GetValues<FolderMode>();
}
