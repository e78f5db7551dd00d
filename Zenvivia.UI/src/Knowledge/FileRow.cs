/*
 * Wraps one stored KnowledgeFile as a row of the files list, turning its name, id, size, date and
 * icon into display values. Every action, from the three commands and from the menu, is handed to
 * the owning KnowledgeBaseFilesModel. The busy flag is fixed when the row is built.
 */
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

public sealed class FileRow
{
    KnowledgeBaseFilesModel owner;
    public KnowledgeFile File { get; }

    public FileRow(KnowledgeFile file, bool isBusy, KnowledgeBaseFilesModel owner)
    {
        this.owner = owner;
        File = file;
        IsBusy = isBusy;
        PreviewCommand = new Command(() => owner.PreviewAsync(file));
        SaveCommand = new Command(() => owner.SaveAsync(file));
        // Delete makes no call of its own: it only puts the file into the owner's FileToDelete.
        DeleteCommand = new Command(() => owner.FileToDelete = file);
    }

    /// <summary>Настоящее имя файла.</summary>
    public string Name => File.Name;

    /// <summary>
    /// Идентификатор файла в базе; показывается, когда отличается от имени.
    /// </summary>
    public string IdText => File.Id;

    /// <summary>
    /// String inequality in C# is ordinal and case-sensitive, so "a.txt" as name with "A.txt" as id
    /// still shows the id.
    /// </summary>
    public bool ShowsId => File.Name != File.Id;

    /// <summary>Иконка по имени и типу содержимого файла.</summary>
    public string Symbol => KnowledgeIcons.ForFile(File.Name, File.ContentType);

    /// <summary>
    /// A dash stands in whenever SizeLabel returns null for the size.
    /// </summary>
    public string SizeText => FileFormat.SizeLabel(File.Size) ?? "—";

    public string DateText => FileFormat.DateLabel(File.UploadedAt);

    public bool IsBusy { get; }

    public bool IsIdle => !IsBusy;

    public Command PreviewCommand { get; }
    public Command SaveCommand { get; }
    public Command DeleteCommand { get; }

    /// <summary>
    /// A new list is built on every read, offering the same three owner actions as the commands,
    /// with only Delete flagged destructive.
    /// </summary>
    public IReadOnlyList<KnowledgeMenuItem> Menu => [
        new("Просмотр", () => owner.PreviewAsync(File)),
        new("Скачать файл", () => owner.SaveAsync(File)),
        new("Удалить", () => owner.FileToDelete = File, IsDestructive: true),
        ];
}
