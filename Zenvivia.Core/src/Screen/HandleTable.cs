namespace Zenvivia.Core.Screen;

/// <summary>Remembers a bounded window of handed-out tokens, evicting the oldest in FIFO order: a re-handed element keeps its original token, and an evicted element gets a new one.</summary>
internal sealed class HandleTable<TElement>(int capacity, IEqualityComparer<TElement>? comparer = null)
{
    /// <summary>
    /// A capacity below 1 is raised to 1.
    /// </summary>
    public int Capacity { get; } = Math.Max(1, capacity);
    public int Count => elements.Count;

    private readonly Dictionary<TElement, ulong> tokens = new(comparer);
    private readonly Dictionary<ulong, TElement> elements = new();
    private readonly List<ulong> order = new();
    private int head;
    /// <summary>
    /// Starting at 1 means raw value 0 is never handed out.
    /// </summary>
    private ulong next = 1;

    public ElementToken Token(TElement element)
    {
        // Re-handing an element that is still held returns its existing token, compared with the
        // given comparer.
        if (tokens.TryGetValue(element, out var raw)) return new(raw);
        var fresh = next++;
        tokens[element] = fresh;
        elements[fresh] = element;
        order.Add(fresh);
        // Evicts in insertion order. Head only moves forward, so the list is not shifted on each
        // eviction.
        while (elements.Count > Capacity && head < order.Count)
        {
            var victim = order[head++];
            if (elements.Remove(victim, out var gone)) tokens.Remove(gone);
        }
        // Compacts only past 4096 consumed entries that make up over half the list. For example,
        // head 5000 of 9000 leaves 4000.
        if (head > 4096 && head * 2 > order.Count)
        {
            order.RemoveRange(0, head);
            head = 0;
        }
        return new(fresh);
    }

    public bool TryElement(ElementToken token, out TElement element) => elements.TryGetValue(token.Raw, out element!);
}
