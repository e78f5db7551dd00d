/*
 * Pairs a knowledge model with a sidebar view and a content view that both use it as their
 * DataContext. Activation and disposal go straight to the model.
 */
using Avalonia.Controls;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Knowledge;

public sealed class KnowledgeScreen : ISectionScreen, IDisposable
{
    public KnowledgeScreen(KnowledgeModel model)
    {
        Model = model;
        Sidebar = new KnowledgeSidebarView { DataContext = model };
        Content = new KnowledgeSectionView { DataContext = model };
    }

    public KnowledgeModel Model { get; }
    public Control Sidebar { get; }
    public Control Content { get; }
    public Task ActivateAsync() => Model.ActivateAsync();
    public void Dispose() => Model.Dispose();
}
