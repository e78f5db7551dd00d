using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;

namespace Zenvivia.UI.Kit;

/// <summary>Code-built templates for the Kit's content controls, so they need no theme of their own.</summary>
internal static class KitTemplate
{
    /// <summary>A template whose tree <paramref name="build"/> makes around the content presenter.</summary>
    public static FuncControlTemplate<T> Around<T>(System.Func<T, ContentPresenter, Control> build) where T : ContentControl =>
        new((owner, _) =>
        {
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            presenter.Bind(ContentPresenter.ContentProperty, owner.GetObservable(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, owner.GetObservable(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, owner.GetObservable(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, owner.GetObservable(ContentControl.VerticalContentAlignmentProperty));
            return build(owner, presenter);
        });

    /// <summary>Keeps <paramref name="target"/>'s children the same as the <paramref name="source"/> slot.</summary>
    public static T Mirror<T>(Controls source, T target) where T : Panel
    {
        void Sync()
        {
            target.Children.Clear();
            target.Children.AddRange(source);
            target.IsVisible = source.Count > 0;
        }

        source.CollectionChanged += (_, _) => Sync();
        Sync();
        return target;
    }
}
