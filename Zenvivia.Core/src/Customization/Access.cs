using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>Подписи уровней доступа.</summary>
public static class AccessLevels
{
    /// <summary>Название уровня доступа; всё, кроме владельца и редактора, считается читателем.</summary>
    public static string Title(this AccessLevel level) => level switch
    {
        AccessLevel.Owner => "Владелец",
        AccessLevel.Editor => "Редактор",
        _ => "Читатель",
    };
}

/// <summary>Одна выдача доступа: кому, с какой подписью и с каким уровнем.</summary>
public sealed record AccessGrant(AccessSubjectKind SubjectKind, string SubjectId, string Label, AccessLevel Level)
{
    /// <summary>Ключ выдачи из вида субъекта и его идентификатора.</summary>
    public string Id => RawEnum.Raw(SubjectKind) + ":" + SubjectId;

    /// <summary>Разбирает выдачу из ответа; без вида или идентификатора субъекта возвращает <c>null</c>.</summary>
    public static AccessGrant? FromJson(JsonNode? json)
    {
        // Both subject type and id must parse; if either is missing or unknown the grant is
        // dropped as null.
        if (RawEnum.Parse<AccessSubjectKind>(Json.Str(Json.At(json, "subject_type"))) is not { } kind
            || JsonSupport.Identifier(Json.At(json, "subject_id")) is not { } id)
        {
            return null;
        }

        // A blank or missing label falls back to the id; a missing or unknown level becomes
        // Reader, matching Title's default.
        return new AccessGrant(kind, id, JsonSupport.NonBlank(Json.At(json, "label")) ?? id,
            RawEnum.Parse<AccessLevel>(Json.Str(Json.At(json, "level"))) ?? AccessLevel.Reader);
    }
}

/// <summary>Владелец коллекции: идентификатор и имя.</summary>
public sealed record AccessOwner(string Id, string Name);
