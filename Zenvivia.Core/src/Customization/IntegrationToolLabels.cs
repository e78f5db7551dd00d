namespace Zenvivia.Core.Customization;

/// <summary>
/// Человекочитаемые подписи инструментов, которые Zenvivia знает заранее.
/// </summary>
public static class IntegrationToolLabels
{
    /// <summary>
    /// Подпись инструмента. Источники по порядку: словарь подписей для <paramref name="kind"/>,
    /// затем то, что прислал сервер, затем исходное имя.
    /// </summary>
    /// <param name="kind">Тип интеграции; по нему выбирается словарь подписей.</param>
    public static string Label(this IntegrationTool tool, string kind) =>
        tool.DictionaryLabel(kind) ?? tool.Title ?? tool.AnnotationTitle ?? tool.DisplayName ?? tool.ServerName;

    private static string? DictionaryLabel(this IntegrationTool tool, string kind)
    {
        // Lowercase with hyphens as underscores, so "Get-Issue" and "get_issue" hit the same key;
        // dictionary keys must already be in this form.
        static string Key(string value) => value.ToLowerInvariant().Replace('-', '_');
        if (!ToolLabels.ByKind.TryGetValue(kind, out var labels))
        {
            return null;
        }
        // Если сервер прислал исходное имя инструмента, сопоставление идёт по нему.
        if (tool.OriginalName is { } original && original.Trim().Length > 0)
        {
            // Exact key only: an original name with no entry gives null, without trying the suffix
            // match below.
            return labels.GetValueOrDefault(Key(original));
        }
        // Иначе имя сверяется с ключами целиком или по окончанию после префикса;
        // выбирается самый длинный подходящий ключ.
        var name = Key(tool.Name);
        // Longest key wins: for "jira_get_issue" with keys "issue" and "get_issue", "get_issue" is
        // chosen.
        var matched = labels.Keys
            .Where(key => name == key || name.EndsWith("_" + key, StringComparison.Ordinal))
            .MaxBy(key => key.Length);
        return matched is { } value ? labels[value] : null;
    }
}
