using Zenvivia.UI.Local;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Человеческое название вкладки настроек.</summary>
public static class SettingsTabs
{
    /// <summary>
    /// Any value not listed, including numbers cast to the enum, gets the journal title; a new tab
    /// needs its own arm here.
    /// </summary>
    public static string Title(this SettingsTab tab) => tab switch
    {
        SettingsTab.General => "Основное",
        SettingsTab.Folders => "Папки",
        SettingsTab.Screen => "Программы",
        SettingsTab.Rules => "Правила",
        _ => "Журнал",
    };
}

/// <summary>Строка папки с её правами (вкладка «Папки», маршрут «настройки прав папки»).</summary>
public sealed record FolderRow(string Id, string Name, string Path, PermissionMode Mode)
{
    /// <summary>Разрешён ли сетевой доступ к этой папке.</summary>
    public bool IsNetworkAllowed { get; init; }

    /// <summary>Путь без записи в настройках — показывается, но редактируется с предупреждением.</summary>
    public bool IsAvailable { get; init; } = true;
}

/// <summary>Как толковать предмет правила: глобальный префикс команды или шаблон файла.</summary>
public enum RuleRowSubjectKind
{
    /// <summary>
    /// Command pairs with a command prefix; Read and Write both pair with a file pattern.
    /// </summary>
    Command,
    Read,
    Write,
}

/// <summary>Предмет правила как текст и его смысл.</summary>
public readonly record struct RuleRowSubject(RuleRowSubjectKind Kind, string Text)
{
    /// <summary>
    /// Text is stored as given, with no check for null or empty.
    /// </summary>
    public static RuleRowSubject Command(string prefix) => new(RuleRowSubjectKind.Command, prefix);

    public static RuleRowSubject Read(string pattern) => new(RuleRowSubjectKind.Read, pattern);

    public static RuleRowSubject Write(string pattern) => new(RuleRowSubjectKind.Write, pattern);
}

/// <summary>Строка правила (вкладка «Правила», маршрут «переделка правила»).</summary>
public sealed record RuleRow(string Id, RuleRowEffect Effect, RuleRowSubject Subject, string FolderName);

/// <summary>Человеческое название следствия правила.</summary>
public static class RuleRowEffects
{
    /// <summary>
    /// Anything other than Allow and Ask is titled as deny, so a new effect reads as a denial until
    /// it gets its own arm.
    /// </summary>
    public static string Title(this RuleRowEffect effect) => effect switch
    {
        RuleRowEffect.Allow => "Разрешить",
        RuleRowEffect.Ask => "Спросить",
        _ => "Запретить",
    };
}

/// <summary>Строка журнала событий (маршрут «журнал событий и обоснования»).</summary>
public sealed record JournalRow(
    string Id,
    DateTimeOffset Date,
    string Title,
    string FolderName,
    string Approval,
    JournalRowOutcome Outcome)
{
    /// <summary>Значение получено от кода для него — показывается в чтении моноширинным.</summary>
    public bool IsCode { get; init; }
}

/// <summary>Куда и по какому поводу открывается экран настроек.</summary>
public sealed record SettingsRoute(SettingsTab Tab, int Serial = 0);
