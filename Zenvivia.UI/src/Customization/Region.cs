using System.ComponentModel;
using Avalonia.Controls;

namespace Zenvivia.UI.Customization;

/// <summary>
/// A subtree owned by the model. Rebuilt from the current state whenever its
/// producers announce a change, and hidden while there is nothing to show.
/// Nothing causes the region to mutate its controls in place: every rebuild
/// discards the previous subtree.
/// </summary>
internal sealed class Region : Decorator
{
    /// <summary>The content is rebuilt whenever the producer announces a change.</summary>
    public static Region Of(INotifyPropertyChanged source, Func<Control?> build) =>
        Of([source], build);

    /// <summary>As <see cref="Of(INotifyPropertyChanged,Func{Control?})"/>, for content that depends on more than one producer.</summary>
    public static Region Of(IReadOnlyList<INotifyPropertyChanged> sources, Func<Control?> build) =>
        new Region().Watch(sources, region => region.Show(build()));

    /// <summary>
    /// The content is rebuilt only when the key changes, however often the producer announces one.
    /// </summary>
    public static Region Keyed<TKey>(INotifyPropertyChanged source, Func<TKey> key, Func<TKey, Control?> build) =>
        Keyed([source], key, build);

    /// <summary>As <see cref="Keyed{TKey}(INotifyPropertyChanged,Func{TKey},Func{TKey,Control?})"/>, for content that depends on more than one producer.</summary>
    public static Region Keyed<TKey>(IReadOnlyList<INotifyPropertyChanged> sources, Func<TKey> key,
        Func<TKey, Control?> build)
    {
        var isBuilt = false;
        // The first key may equal the default, such as null or 0. isBuilt forces the first build
        // regardless.
        var last = default(TKey)!;
        return new Region().Watch(sources, region =>
        {
            var next = key();
            // Keys compare by default equality. A reference-type key without value equality
            // rebuilds whenever a new instance is returned.
            if (isBuilt && EqualityComparer<TKey>.Default.Equals(last, next)) return;
            isBuilt = true;
            last = next;
            region.Show(build(next));
        });
    }

    private void Show(Control? content)
    {
        Child = content;
        // A null build hides the region, so it takes no space in layout.
        IsVisible = content != null;
    }
}
