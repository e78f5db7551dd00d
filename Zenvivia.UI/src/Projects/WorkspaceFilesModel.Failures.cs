namespace Zenvivia.UI.Projects;

public sealed partial class WorkspaceFilesModel
{
    /// <summary>A file read or save refused on the client's own checks; the message is what the user sees.</summary>
    private sealed class FileFailureException(FileFailure failure) : Exception(failure switch
    {
        FileFailure.Range => "Машина вернула не ту часть файла. Откройте файл заново.",
        FileFailure.Unavailable => "Файл не текстовый: редактировать его здесь нельзя.",
        FileFailure.TooLarge => "Файл больше 2 000 000 символов: редактировать его здесь нельзя.",
        FileFailure.Incomplete => "Файл не удалось прочитать целиком. Откройте его заново.",
        _ => "Файл изменился, пока вы его редактировали. Скопируйте свои правки и откройте файл заново.",
    });
}
