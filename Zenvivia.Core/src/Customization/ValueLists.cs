namespace Zenvivia.Core.Customization;

public static class ValueLists
{
    /// <summary>An immutable list that compares by content, as the other parsed lists.</summary>
    public static IReadOnlyList<T> ToValueList<T>(this IEnumerable<T> items) => Chat.ValueList.From(items);
}
