using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// One notice: a tone, a title and an optional detail.
internal sealed class Notice(KitTone tone, string title, string? detail = null)
{
    public System.Guid Id { get; } = System.Guid.NewGuid();
    public KitTone Tone { get; } = tone;
    public string Title { get; } = title;
    public string? Detail { get; } = detail;
}

internal abstract class Model : Observable
{
    // Nested models subscribe to their children and re-raise their own
    // PropertyChanged. Resubscribing replaces the tracked child, so an old
    // subscription does not keep repeating events.
    Dictionary<string, (INotifyPropertyChanged Child, PropertyChangedEventHandler Handler)>? adopted;

    protected void Changed() => Raise("");

    protected bool Adopt<T>(ref T field, T value, [CallerMemberName] string? name = null)
        where T : class, INotifyPropertyChanged
    {
        // Assigning the same instance again does nothing: no resubscribe and no event.
        if (ReferenceEquals(field, value)) return false;
        var key = name ?? "";
        adopted ??= new();
        // Detaches the old child first so it stops raising on this model.
        if (adopted.Remove(key, out var previous)) previous.Child.PropertyChanged -= previous.Handler;
        field = value;
        if (value != null)
        {
            // A child's change is re-raised under the name of the property that holds it.
            PropertyChangedEventHandler handler = (_, _) => Raise(key);
            value.PropertyChanged += handler;
            adopted[key] = (value, handler);
        }
        // Raised after a null assignment as well, once the old child is detached.
        Raise(name);
        return true;
    }
}
