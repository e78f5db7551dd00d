namespace Zenvivia.UI.Knowledge;

/// <summary>Настоящий файл, в который сохраняется то, что отдаёт бэк.</summary>
public sealed record LocalDestination(string Name, Func<byte[], CancellationToken, Task> Write)
{
    public static LocalDestination FromPath(string path) => new(
        Path.GetFileName(path),
        async (data, cancellation) =>
        {
            // Черновик рядом с итоговым файлом: переименование в пределах раздела переносит, а не копирует данные.
            // Случайное имя снимает риск затереть файл, который выбрали в диалоге по его имени.
            var draft = path + $".{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllBytesAsync(draft, data, cancellation).ConfigureAwait(false);
                // Replaces any file already at the path.
                File.Move(draft, path, overwrite: true);
            }
            finally
            {
                // This also runs after a failed or cancelled write or move. After a successful
                // move the draft path no longer exists, so nothing is deleted.
                if (File.Exists(draft))
                {
                    File.Delete(draft);
                }
            }
        });
}
