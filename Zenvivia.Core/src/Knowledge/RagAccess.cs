using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Knowledge;

/// Кому выдан доступ к базе: пользователю или команде.
public enum RagSubjectType { Unknown, User, Company }

/// Уровень доступа к базе: читатель или редактор.
public enum RagGrantLevel { Reader, Editor }

public static class RagAccessTexts
{
    /// <summary>
    /// Unknown, and any unlisted value, gets the deprecated whole-company label.
    /// </summary>
    public static string Title(this RagSubjectType type) => type switch
    {
        RagSubjectType.User => "Пользователь",
        RagSubjectType.Company => "Команда",
        _ => "на всю компанию (устарело)",
    };

    /// <summary>
    /// Any level other than Reader is labelled as Editor.
    /// </summary>
    public static string Title(this RagGrantLevel level) => level == RagGrantLevel.Reader ? "Читатель" : "Редактор";

    /// Значение для API, через RawValues, а не Enum.ToString.
    public static string RawValue(this RagSubjectType type) => RawValues.RawValue(type);

    public static string RawValue(this RagGrantLevel level) => RawValues.RawValue(level);

    public static IReadOnlyList<RagGrantLevel> Levels { get; } = [RagGrantLevel.Reader, RagGrantLevel.Editor];
}
