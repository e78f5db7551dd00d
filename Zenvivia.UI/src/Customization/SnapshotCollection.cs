using System.Collections;

namespace Zenvivia.UI.Customization;

/// <summary>A list fixed at creation: later changes to the source do not show.</summary>
internal sealed class SnapshotCollection<T>(IEnumerable<T> items) : IReadOnlyList<T>
{
    private readonly T[] items = [.. items];

    public T this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
