namespace Zenvivia.Core.Agents;

/// <summary>One selectable icon and its SF Symbol equivalent.</summary>
public sealed record AgentIcon(string Value, string Label, string Symbol)
{
    /// <summary>
    /// Value is the saved key and matched case-sensitively. Fallback reads All[1], so inserting an
    /// entry before "cpu" changes the icon shown for unknown or unsaved values.
    /// </summary>
    public static IReadOnlyList<AgentIcon> All { get; } =
    [
        new("headphone", "Поддержка", "headphones"), new("cpu", "Ассистент", "cpu"), new("book", "Знания", "book"), new("chart", "Аналитика", "chart.bar"), new("message", "Общение", "text.bubble"), new("shield", "Безопасность", "checkmark.shield"), new("briefcase", "Работа", "briefcase"),
        new("people", "Команда", "person.2"), new("calendar", "Планирование", "calendar"), new("task-square", "Задачи", "checklist"), new("wallet", "Финансы", "creditcard"), new("folder", "Файлы", "folder"), new("document-code", "Разработка", "chevron.left.forwardslash.chevron.right"), new("search-normal", "Исследования", "magnifyingglass"),
        new("global", "Интернет", "globe"), new("translate", "Перевод", "character.bubble"), new("teacher", "Обучение", "graduationcap"), new("lamp-on", "Идеи", "lightbulb"), new("gallery", "Изображения", "photo"), new("camera", "Фото", "camera"), new("microphone", "Голос", "mic"),
        new("document-text", "Документы", "doc.text"), new("flash", "Автоматизация", "bolt"), new("setting-2", "Инструменты", "gearshape"),
    ];

    /// <summary>The assistant icon, used when none is saved.</summary>
    public static AgentIcon Fallback => All[1];

    /// <summary>The selectable icon with this value, or the assistant icon for unknown values.</summary>
    public static AgentIcon Resolve(string value) =>
        All.FirstOrDefault(icon => icon.Value == value) ?? Fallback;
}

/// <summary>One row in the agent chat picker.</summary>
public sealed record AgentChatRow(AgentChat Chat, string Channel)
{
    /// <summary>The stable list identifier.</summary>
    public string Id => Chat.Id;
}
