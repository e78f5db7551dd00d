namespace Zenvivia.Core.Agents;

/// <summary>
/// Стартовые задачи чата.
/// </summary>
public static class Starters
{
    /// <summary>Больше шести кнопок — перегрузка, что уходит за экран.</summary>
    public const int Limit = 6;

    /// <summary>Наибольшая длина одной задачи.</summary>
    public const int MaxLength = 200;

    /// <summary>
    /// Список, как его показывают: пустые и повторы отбрасываются,
    /// сверх лимита остаются первые.
    /// </summary>
    public static IReadOnlyList<string> Normalized(IEnumerable<string> starters)
    {
        // Items are trimmed before the duplicate check, so " a" and "a" count as one. Repeats are
        // dropped before Take, so up to six distinct items survive even when earlier entries
        // repeat.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return [.. starters.Select(item => item.Trim())
            .Where(item => item.Length > 0 && seen.Add(item))
            .Take(Limit)];
    }

    /// <summary>
    /// Список для сохранения: задачи в свёрнутой форме, пустые и повторы отбрасываются.
    /// Сравнение учитывает регистр: «ОК» не считается повтором «ок».
    /// </summary>
    public static IReadOnlyList<string> Cleaned(IEnumerable<string> starters)
    {
        // Unlike Normalized, there is no limit here, so every distinct item past six is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return [.. starters
            .Select(AgentText.Collapsed)
            .Where(item => item.Length > 0 && seen.Add(item))];
    }
}
