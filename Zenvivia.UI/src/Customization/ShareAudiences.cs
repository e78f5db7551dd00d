using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>Подпись вкладки и вид субъекта доступа: пользователь или команда компании.</summary>
internal static class ShareAudiences
{
    /// <summary>
    /// Any audience other than People counts as teams, here and in SubjectKind.
    /// </summary>
    public static string Title(this ShareAudience audience) => audience == ShareAudience.People ? "Сотрудники" : "Команды";

    public static AccessSubjectKind SubjectKind(this ShareAudience audience) =>
        audience == ShareAudience.People ? AccessSubjectKind.User : AccessSubjectKind.Company;
}
