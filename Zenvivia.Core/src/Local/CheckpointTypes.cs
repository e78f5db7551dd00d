namespace Zenvivia.Core.Local;

using System.Text.Json.Nodes;
using static Json;

/// <summary>Точка отката: где она в истории, и какие файлы тогда вернёт.</summary>
public sealed record CheckpointTurn
{
    /// <summary>Идентификатор точки отката.</summary>
    public required string Id { get; init; }

    /// <summary>Запрос пользователя, к которому относится ответ.</summary>
    public string? TurnId { get; init; }

    /// <summary>Запрос инструмента в истории сессии.</summary>
    public required string CallId { get; init; }

    /// <summary>Рабочая папка сессии.</summary>
    public required string WorkspaceId { get; init; }

    /// <summary>Папка изменения.</summary>
    public required string FolderPath { get; init; }

    /// <summary>Когда точка создана.</summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>Когда точка обновлена последним изменением.</summary>
    public required DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Какие файлы точка умеет вернуть.</summary>
    public IReadOnlyList<string> Files { get; init; } = [];

    /// <inheritdoc />
    public bool Equals(CheckpointTurn? other) => other is not null &&
        Id == other.Id && TurnId == other.TurnId &&
        CallId == other.CallId && WorkspaceId == other.WorkspaceId &&
        FolderPath == other.FolderPath && CreatedAt == other.CreatedAt &&
        UpdatedAt == other.UpdatedAt && Files.SequenceEqual(other.Files);

    /// <inheritdoc />
    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// Builds a new JsonObject on every get, so a caller can change the result without touching
    /// this record.
    /// </summary>
    internal JsonObject Json
    {
        get
        {
            // Every key here except "turn_id" is required by FromJson, so dropping or renaming one
            // makes the saved point unreadable.
            var json = new JsonObject
            {
                ["id"] = Id,
                ["call_id"] = CallId,
                ["workspace_id"] = WorkspaceId,
                ["folder_path"] = FolderPath,
                ["created_at"] = UnixTime.Seconds(CreatedAt),
                ["updated_at"] = UnixTime.Seconds(UpdatedAt),
                ["files"] = new JsonArray([.. Files.Select(static file => (JsonNode)file)]),
            };
            // "turn_id" is left out rather than written as null. FromJson reads a missing key back
            // as a null TurnId, so a point without a turn keeps that state after a save and load.
            if (TurnId is not null)
            {
                json["turn_id"] = TurnId;
            }

            return json;
        }
    }

    /// <summary>
    /// The whole point is rejected, returning null, if any required field is missing or not of its
    /// type, or if even one "files" entry is not a string. A point is never half-read. An empty
    /// "files" array is accepted and gives no files.
    /// </summary>
    internal static CheckpointTurn? FromJson(JsonNode? node) =>
        Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "id")) is { } id &&
        Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "call_id")) is { } callId &&
        Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "workspace_id")) is { } workspaceId &&
        Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "folder_path")) is { } folderPath &&
        WireJson.Number(Zenvivia.Core.Json.At(node, "created_at")) is { } createdAt &&
        WireJson.Number(Zenvivia.Core.Json.At(node, "updated_at")) is { } updatedAt &&
        Zenvivia.Core.Json.At(node, "files") is JsonArray files &&
        files.All(file => Zenvivia.Core.Json.Str(file) is not null) ? new CheckpointTurn
        {
            Id = id,
            TurnId = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "turn_id")),
            CallId = callId,
            WorkspaceId = workspaceId,
            FolderPath = folderPath,
            CreatedAt = UnixTime.From(createdAt),
            UpdatedAt = UnixTime.From(updatedAt),
            Files = [.. files.Select(file => Zenvivia.Core.Json.Str(file))],
        } : null;
}

/// <summary>Слово файла в сохранённой точке отката.</summary>
public static class TurnFileStatuses
{
    /// <summary>Устойчивое слово состояния для истории.</summary>
    public static string Wire(this TurnFileStatus status) => status switch
    {
        TurnFileStatus.Added => "added",
        TurnFileStatus.Modified => "modified",
        _ => "deleted",
    };
}

/// <summary>Файл точки отката: до хода и после.</summary>
public sealed record TurnFileChange(
    string Path,
    TurnFileStatus Status,
    byte[]? Before,
    byte[]? After)
{
    /// <summary>Ключ файла внутри точки.</summary>
    public string Id => Path;

    /// <summary>True: файл показывают как текстовую дельту.</summary>
    public bool IsText =>
        FileContent.IsText(Before ?? []) && FileContent.IsText(After ?? []);

    /// <summary>Строки старого и нового состояния.</summary>
    public IReadOnlyList<DiffLine> Lines => IsText
        ? TextDiff.Lines(
            System.Text.Encoding.UTF8.GetString(Before ?? []),
            System.Text.Encoding.UTF8.GetString(After ?? []))
        : [];

    /// <inheritdoc />
    public bool Equals(TurnFileChange? other) => other is not null &&
        Path == other.Path && Status == other.Status &&
        Same(Before, other.Before) && Same(After, other.After);

    /// <inheritdoc />
    public override int GetHashCode() => Path.GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// Byte contents are compared, not references, which default record equality would do for
    /// arrays. Null equals only null, so a missing side (null) is never equal to an empty array.
    /// </summary>
    private static bool Same(byte[]? first, byte[]? second)
        => first is null && second is null ||
           first is not null && second is not null && first.AsSpan().SequenceEqual(second);
}

/// <summary>Итог отката: какие пути подтвердил источник и какие не удались.</summary>
public sealed record RollbackReport
{
    /// <summary>Пути, которые источник подтвердил как записанные.</summary>
    public IReadOnlyList<string> Restored { get; init; } = [];

    /// <summary>Пути, которые источник подтвердил как удалённые.</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];

    /// <summary>Путь → человекочитаемая причина провала.</summary>
    public IReadOnlyDictionary<string, string> Failed { get; init; } =
        new Dictionary<string, string>();
}

/// <summary>Где и почему умерла попытка сохранить точку отката.</summary>
public sealed class CheckpointException : Exception
{
    /// <summary>
    /// Private, so an instance comes only from the factories below. Each one fixes which Kind goes
    /// with which Path and Limit.
    /// </summary>
    private CheckpointException(
        Failure kind,
        string message,
        string? path = null,
        int? limit = null) : base(message)
    {
        // Callers switch on Kind rather than parse the message text.
        Kind = kind;
        // Stays null for UnknownTurn and Storage, which are not tied to one file.
        Path = path;
        // Set only by FileTooLarge. For example, a limit of 2_500_000 bytes shows as "2 МБ" in the
        // message because of integer division, but keeps the exact byte count here.
        Limit = limit;
    }

    /// <summary>Какой инвариант нарушился.</summary>
    public Failure Kind { get; }

    /// <summary>Файл, который трогали (или операция без файла).</summary>
    public string? Path { get; }

    /// <summary>Для <see cref="Failure.FileTooLarge"/> — порог в байтах.</summary>
    public int? Limit { get; }

    /// <summary>Точка отката не найдена: её срок вышел.</summary>
    public static CheckpointException UnknownTurn() => new(
        Failure.UnknownTurn,
        "Точка отката не найдена: возможно, её срок хранения вышел.");

    /// <summary>Файл больше порога хранения.</summary>
    public static CheckpointException FileTooLarge(string path, int limit) => new(
        Failure.FileTooLarge,
        $"Файл {path} больше {limit / 1_000_000} МБ: сохранить его для отката нельзя.",
        path, limit);

    /// <summary>Сбой записи в хранилище точек отката.</summary>
    public static CheckpointException Storage(string reason) => new(
        Failure.Storage,
        $"Не удалось сохранить точку отката: {reason}.");

    /// <summary>Классы отказа при работе с точками отката.</summary>
    public enum Failure
    {
        /// <summary>Нет такой точки — возможно, её срок хранения вышел.</summary>
        UnknownTurn,

        /// <summary>Файл слишком велик для снимка.</summary>
        FileTooLarge,

        /// <summary>Хранилище не смогло принять сохранение.</summary>
        Storage,
    }
}
