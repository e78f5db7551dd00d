using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>One element in the tree: a token, fresh attributes, and the children that were included.</summary>
public sealed record ElementNode
{
    private readonly ValueList<ElementNode> children = [];

    public ElementNode(ElementToken token, ElementAttributes attributes, IReadOnlyList<ElementNode>? children = null, int omittedChildren = 0)
    {
        Token = token;
        Attributes = attributes;
        // A null argument keeps the empty default, so Children is never null.
        if (children != null) this.children = ValueList.From(children);
        OmittedChildren = omittedChildren;
    }

    public ElementToken Token { get; init; }
    public ElementAttributes Attributes { get; init; }
    public IReadOnlyList<ElementNode> Children { get => children; init => children = ValueList.From(value); }
    /// <summary>Children left out of the tree (zero when all are shown).</summary>
    public int OmittedChildren { get; init; }
}

public sealed record ElementTree(ElementNode Root, int Visited, bool Truncated);
