using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>What to tell the user when the server refuses an action on a skill for lack of access.</summary>
internal static class SkillAccessRefusal
{
    /// <summary>A text for a 403 or 404; null for every other failure, which keeps the caller's own text.</summary>
    public static string? Message(Exception error) => error.ServerError()?.Status switch
    {
        403 => "Недостаточно прав: скилл может менять только его владелец или редактор.",
        404 => "Скилл не найден: возможно, его удалили или закрыли к нему доступ.",
        _ => null,
    };
}
