using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Knowledge;

/// База знаний: имя, описание, id её файлов и время создания.
public sealed record KnowledgeBase(string Id, string Name)
{
    private readonly ValueList<string> fileIds = ValueList.Create<string>([]);

    public string Description { get; init; } = "";

    /// Id файлов базы из data.file_ids, в их порядке.
    public IReadOnlyList<string> FileIds
    {
        get => fileIds;
        init => fileIds = ValueList.From(value);
    }

    public DateTimeOffset? CreatedAt { get; init; }

    /// null, когда у ответа нет id.
    internal static KnowledgeBase? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        if (id is null)
        {
            return null;
        }
        return new KnowledgeBase(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            Description = Json.Str(Json.At(json, "description")) ?? "",
            FileIds = JsonReading.Strings(Json.At(Json.At(json, "data"), "file_ids")) ?? [],
            CreatedAt = JsonReading.EpochSeconds(Json.At(json, "created_at")),
        };
    }
}
