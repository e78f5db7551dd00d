using System;
using System.Collections.Generic;

namespace Zenvivia.UI.Kit;

/// <summary>
/// A scope of live updates for code-built views: <see cref="Add"/> runs an update now and again on
/// every <see cref="Update"/>; child scopes run after their parent's updates and stop once dropped.
/// </summary>
public sealed class Live
{
    private readonly List<Action> updates = [];
    private readonly List<Live> children = [];

    public void Add(Action update)
    {
        updates.Add(update);
        update();
    }

    public Live Child()
    {
        var child = new Live();
        children.Add(child);
        return child;
    }

    public void Drop(Live child) => children.Remove(child);

    /// <summary>Runs every update of this scope, then of its children.</summary>
    public void Update()
    {
        // Copies, because an update may add updates or swap child scopes while it runs.
        foreach (var update in updates.ToArray())
            update();
        foreach (var child in children.ToArray())
            if (children.Contains(child))
                child.Update();
    }
}
