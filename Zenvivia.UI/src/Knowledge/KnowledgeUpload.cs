/*
 * Describes uploads into the knowledge base as immutable records carrying a stage and an optional
 * failure text. UploadRow exposes one record to the list and routes its dismiss command to the
 * owner by the upload's Id. FilesTableHeader turns the date column's current order into a symbol
 * and a text.
 */
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>
/// Одна загрузка файла в дополнительную базу знаний — строка во вьюхе «Файлы».
/// Если загрузка не удалась, строка показывает текст ошибки.
/// </summary>
public sealed record KnowledgeUpload(
    Guid Id,
    string FileName,
    KnowledgeUploadStage Stage = KnowledgeUploadStage.Uploading,
    string? Failure = null)
{
    /// <summary>
    /// Each upload made through this constructor gets a new Guid, so two uploads of the same file
    /// name stay distinct when DismissUpload looks them up.
    /// </summary>
    public KnowledgeUpload(string fileName, KnowledgeUploadStage stage = KnowledgeUploadStage.Uploading, string? failure = null)
        : this(Guid.NewGuid(), fileName, stage, failure) { }

    public bool IsFailed => Stage == KnowledgeUploadStage.Failed;
    public bool IsActive => !IsFailed;

    /// <summary>
    /// Failed, and any stage without its own arm, shows Failure, or an empty string when Failure is
    /// null.
    /// </summary>
    public string StatusText => Stage switch
    {
        KnowledgeUploadStage.Uploading => "Загружается…",
        KnowledgeUploadStage.Indexing => "Добавляется в базу…",
        _ => Failure ?? "",
    };
}

public sealed class UploadRow
{
    public UploadRow(KnowledgeUpload upload, KnowledgeBaseFilesModel owner)
    {
        Upload = upload;
        // Only the Id is captured, so the owner decides which upload to remove by that key.
        DismissCommand = new Command(() => owner.DismissUpload(upload.Id));
    }

    public KnowledgeUpload Upload { get; }

    public string FileName => Upload.FileName;
    public string StatusText => Upload.StatusText;
    public bool IsFailed => Upload.IsFailed;
    public bool IsActive => Upload.IsActive;

    public string Symbol => KnowledgeIcons.ForFile(Upload.FileName);

    public Command DismissCommand { get; }
}

/// <summary>
/// Шапка списка файлов. Сортируется только дата.
/// </summary>
public sealed record FilesTableHeader(ColumnOrder DateOrder, Command ToggleDateOrderCommand)
{
    public string DateSymbol => ColumnOrders.Symbol(DateOrder);
    public string DateOrderText => ColumnOrders.Text(DateOrder);
}
