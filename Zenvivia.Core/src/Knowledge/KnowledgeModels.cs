using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Knowledge;

/// Сведения о файле, уже загруженном в базу.
public sealed record KnowledgeFile(string Id, string Name)
{
    public long? Size { get; init; }

    public string? ContentType { get; init; }

    public DateTimeOffset? UploadedAt { get; init; }
}

/// База и её файлы, разобранные из одного ответа бэкенда.
/// Сведения о файле собираются из списка files и из data.file_meta.
public sealed record KnowledgeBaseDetails
{
    private readonly ValueList<KnowledgeFile> files = ValueList.Create<KnowledgeFile>([]);

    public KnowledgeBaseDetails(KnowledgeBase @base, IReadOnlyList<KnowledgeFile> files)
    {
        Base = @base;
        Files = files;
    }

    public KnowledgeBase Base { get; init; }

    public IReadOnlyList<KnowledgeFile> Files
    {
        get => files;
        init => files = ValueList.From(value);
    }

    internal static KnowledgeBaseDetails? FromJson(JsonNode? json)
    {
        var @base = KnowledgeBase.FromJson(json);
        // Without a readable base the whole response is rejected, even if files are present.
        if (@base is null)
        {
            return null;
        }

        // listed — словарь для поиска файла по id, order — порядок, в котором файлы пришли: он нужен,
        // когда база не называет своих id. Повторные id попадают в перечень по разу.
        var listed = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var order = new List<string>();
        // Items without an id are skipped, and for a repeated id the first node is kept.
        foreach (var item in Json.Arr(Json.At(json, "files")))
        {
            var id = JsonReading.NonBlank(Json.At(item, "id"));
            if (id is not null && listed.TryAdd(id, item))
            {
                order.Add(id);
            }
        }
        var recorded = Json.At(Json.At(json, "data"), "file_meta");
        // The base's own FileIds win when present, and any id missing from the files list still
        // yields an entry. Otherwise files keep their listed order.
        IReadOnlyList<string> ids = @base.FileIds.Count > 0 ? @base.FileIds : order;

        var files = ids.Select(id =>
        {
            var file = listed.GetValueOrDefault(id);
            var meta = Json.At(file, "meta");
            var record = Json.At(recorded, id);
            // The name falls back from the file's filename, to meta.name, to
            // file_meta[id].filename, and finally to the id itself, so it is never blank.
            return new KnowledgeFile(id, JsonReading.NonBlank(Json.At(file, "filename")) ?? JsonReading.NonBlank(Json.At(meta, "name")) ?? JsonReading.NonBlank(Json.At(record, "filename")) ?? id)
            {
                Size = Json.Int(Json.At(meta, "size")),
                ContentType = JsonReading.NonBlank(Json.At(meta, "content_type")),
                UploadedAt = JsonReading.EpochSeconds(Json.At(file, "created_at"))
                    ?? JsonReading.EpochSeconds(Json.At(record, "created_at")),
            };
        });
        return new KnowledgeBaseDetails(@base, [.. files]);
    }
}

/// Файл, который бэкенд принял к загрузке: его id и имя.
public sealed record UploadedKnowledgeFile(string Id, string Name)
{
    /// Ошибка обработки файла, если бэкенд её сообщил; иначе null.
    public string? ProcessingError { get; init; }

    internal static UploadedKnowledgeFile? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        if (id is null)
        {
            return null;
        }
        return new UploadedKnowledgeFile(id, JsonReading.NonBlank(Json.At(json, "filename")) ?? JsonReading.NonBlank(Json.At(Json.At(json, "meta"), "name")) ?? id)
        {
            ProcessingError = JsonReading.NonBlank(Json.At(json, "error")),
        };
    }
}

/// Выбранный элемент: у файла есть способ прочитать его байты, у каталога нет.
public sealed record LocalItem(string Name, Func<CancellationToken, Task<byte[]>>? Read)
{
    public bool IsFile => Read is not null;

    public static LocalItem Folder(string name) => new(name, null);

    /// Элемент по пути на диске: каталог или файл.
    public static LocalItem FromPath(string path)
    {
        // Trimming first means a path ending in a separator gives the folder's name rather than an
        // empty string.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        // Anything that is not an existing directory counts as a file, including a path that does
        // not exist; that only fails when ReadAsync reads it.
        if (!Directory.Exists(path))
        {
            return new LocalItem(name, cancellation => File.ReadAllBytesAsync(path, cancellation));
        }
        return Folder(name);
    }
}

/// Готовый к выгрузке файл: имя, тип содержимого для бэкенда и байты.
public sealed record LocalFile(string Name, string ContentType, byte[] Data)
{
    /// Читает байты элемента в фоновом потоке; для каталога бросает IOException.
    public static async Task<LocalFile> ReadAsync(LocalItem item, CancellationToken cancellation = default)
    {
        var read = item.Read ?? throw new IOException($"«{item.Name}» — не файл.");
        // The read runs on the thread pool so that a synchronous part of the reader does not block
        // the caller.
        var data = await Task.Run(() => read(cancellation), cancellation).ConfigureAwait(false);
        return new LocalFile(item.Name, FileFormat.ContentType(item.Name), data);
    }

    /// Равенство по имени, типу содержимого и байтам.
    public bool Equals(LocalFile? other) =>
        other is not null && Name == other.Name && ContentType == other.ContentType
        && Data.AsSpan().SequenceEqual(other.Data);

    /// <summary>
    /// Only the length is hashed, which stays consistent with Equals because equal data always has
    /// equal length.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, ContentType, Data.Length);
}

/// Разделение выбранных элементов на подходящие по расширению и отклонённые.
public sealed record FileSelection
{
    private readonly ValueList<LocalItem> accepted;
    private readonly ValueList<string> rejectedNames;

    public FileSelection(IReadOnlyList<LocalItem> items, IReadOnlyList<string> allowedExtensions)
    {
        // Both sides are lower-cased, so extensions match regardless of case. Allowed values must
        // have the same form that FileFormat.PathExtension returns.
        var allowed = allowedExtensions.Select(extension => extension.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        var acceptedItems = new List<LocalItem>();
        var rejected = new List<string>();
        foreach (var item in items)
        {
            // Folders are always rejected, whatever their name.
            if (item.IsFile && allowed.Contains(FileFormat.PathExtension(item.Name).ToLowerInvariant()))
            {
                acceptedItems.Add(item);
            }
            else
            {
                rejected.Add(item.Name);
            }
        }
        accepted = ValueList.From(acceptedItems);
        rejectedNames = ValueList.From(rejected);
    }

    /// Подходящие: без каталогов и без того, что назначение не принимает.
    public IReadOnlyList<LocalItem> Accepted => accepted;

    /// Имена того, что не подошло, включая каталоги.
    public IReadOnlyList<string> RejectedNames => rejectedNames;

    /// Сказано, что не подошло: «Формат не поддерживается: …», а после — какие подходят. null, когда отклонённых нет.
    public string? RejectionMessage(IReadOnlyList<string> allowedExtensions)
    {
        if (RejectedNames.Count == 0)
        {
            return null;
        }

        // Only three names are shown. With five rejected the text reads "a, b, c и ещё 2".
        var names = string.Join(", ", RejectedNames.Take(3))
            + (RejectedNames.Count > 3 ? $" и ещё {RejectedNames.Count - 3}" : "");
        return $"Формат не поддерживается: {names}. Подходят файлы {FileFormat.ExtensionsList(allowedExtensions)}.";
    }
}
