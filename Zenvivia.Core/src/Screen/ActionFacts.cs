using System;
using System.Collections.Generic;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

public abstract record ActionFacts
{
    // ---------- leaves -----------------------------------------------------------

    public sealed record Look : ActionFacts;

    /// Click/double/move via semantic invoke on a window element.
    public sealed record Press(ElementFacts Element, ElementAction Action) : ActionFacts;

    /// Set the text of a window element's value pattern.
    public sealed record SetText(ElementFacts Element, SetTextMode Mode) : ActionFacts;

    /// A host-owned method the agent can invoke by name.
    public sealed record Command(AppCommand Value) : ActionFacts;

    /// Synthesized cursor gesture; endpoints are cursor coordinates.
    public sealed record Pointer : ActionFacts
    {
        /// <summary>
        /// Record equality compares this field rather than Points, so equality between two Pointers
        /// follows ValueList's Equals.
        /// </summary>
        private readonly ValueList<PointFacts> points;

        public Pointer(PointerKind kind, IReadOnlyList<PointFacts> points)
        {
            Kind = kind;
            this.points = ValueList.From(points);
        }

        public PointerKind Kind { get; }
        public IReadOnlyList<PointFacts> Points => points;
    }

    /// Synthesized key input; Focus is the element being typed into.
    public sealed record Keyboard(KeyboardInput Input, ElementFacts Focus) : ActionFacts;

    /// <summary>
    /// The private constructor means only these nested records can derive, so a switch over the
    /// leaves covers every action.
    /// </summary>
    private ActionFacts() { }
}

public sealed record WindowHistory
{
    public DateTimeOffset? LastLookAt { get; init; }

    public bool ActedSinceLook { get; init; }

    public int InterventionsAtLook { get; init; }

    /// <summary>
    /// Each new history gets its own empty set, but a with-expression copies only the reference and
    /// shares it.
    /// </summary>
    public IReadOnlySet<ElementToken> Attempted { get; init; } = new HashSet<ElementToken>();
}
