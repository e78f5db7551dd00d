namespace Zenvivia.Core.Local;

/// <summary>Папка по умолчанию: в ней работают команды чатов без своей папки.</summary>
public static class DefaultFolder
{
    /// <summary>Действия, которые можно выполнять в папке по умолчанию.</summary>
    public static IReadOnlySet<string> Actions { get; } = new HashSet<string> { "exec", "tree", "read_file", "write_file", "diff", "usage", "stop" };

    /// <summary>Идентификатор папки по умолчанию — пустой.</summary>
    public const string WorkspaceId = "";

    /// <summary>Имя каталога папки в домашнем каталоге.</summary>
    public const string DirectoryName = "Zenvivia";

    /// <summary>Название папки по умолчанию.</summary>
    public const string Title = "Папка по умолчанию";

    /// <summary>Сообщение для чата, когда команды в обычных чатах выключены.</summary>
    public const string SwitchedOff
        = "Команды в обычных чатах на этом компьютере выключены. Включить их может только человек — в настройках приложения Нейроключ, на вкладке «Папки».";

    /// <summary>Режим, если он среди <see cref="Modes"/>; любой другой — <c>ask</c>.</summary>
    public static FolderMode Permitted(FolderMode mode)
        => Modes.Contains(mode) ? mode : FolderMode.Ask;

    /// <summary>Режимы, допустимые для папки по умолчанию.</summary>
    public static IReadOnlyList<FolderMode> Modes { get; } = FolderModes.All;
}
