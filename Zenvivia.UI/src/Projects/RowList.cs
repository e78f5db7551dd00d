/*
 * Read-only list over an array with value equality: two lists are equal when they hold equal
 * elements in the same order, and the hash follows the same contents. The non-generic IList is
 * implemented with every mutating member throwing NotSupportedException.
 */
using System.Collections;
using System.Collections.Generic;
namespace Zenvivia.UI.Projects;
public sealed class RowList<T>
    : IReadOnlyList<T>
    , IList
    , IEquatable<RowList<T>>
{
    readonly T[] items;

    /// <summary>
    /// The array is kept as given. Of builds a new array from the sequence before passing it here.
    /// </summary>
    internal RowList(T[] items)
    {
        this.items = items;
    }

    public static RowList<T> Empty { get; }
        = new([]);
    public int Count => items.Length;

    public T this[int index] => items[index];

    public IEnumerator<T> GetEnumerator()
        => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
        => items.GetEnumerator();

    public bool Equals(
        RowList<T>? other )
        => other is not null
        && ( ReferenceEquals(this, other)
        || items.AsSpan().SequenceEqual(other.items));

    public override bool Equals(
        object? obj )
        => Equals(obj as RowList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // The length is mixed in first, then each element in order, matching the
        // element-by-element comparison in Equals.
        hash.Add(items.Length);
        foreach (var item in items)
            hash.Add(item);
        return hash.ToHashCode();
    }

    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => items;
    object? IList.this[int index] { get => items[index]; set => throw new NotSupportedException(); }
    int IList.Add(
        object? value )
        => throw new NotSupportedException();
    void IList.Clear()
        => throw new NotSupportedException();
    bool IList.Contains(
        object? value )
        => Array.IndexOf(items, value) >= 0;
    int IList.IndexOf(
        object? value )
        => value is T item
        ? Array.IndexOf(items, item)
        : -1;
    void IList.Insert(
        int index,
        object? value )
        => throw new NotSupportedException();
    void IList.Remove(
        object? value )
        => throw new NotSupportedException();
    void IList.RemoveAt(
        int index )
        => throw new NotSupportedException();
    void ICollection.CopyTo(
        Array array,
        int index )
        => items.CopyTo(array, index);
}
public static class RowList
{
    public static RowList<T> Of<T>(
        IEnumerable<T> items )
        => new([.. items]);
}
