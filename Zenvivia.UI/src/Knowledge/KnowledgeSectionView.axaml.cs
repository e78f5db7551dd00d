/*
 * Keeps the page title and area tabs in step with whether the view is embedded in a section
 * sidebar and with the attached model. Sidebar visibility changes and model property changes both
 * lead to UpdateChrome, and Attach moves the model subscription whenever DataContext changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSectionView : UserControl
{
    private KnowledgeModel? model;

    static KnowledgeSectionView()
    {
        SectionSidebar.IsVisibleProperty.Changed.AddClassHandler<KnowledgeSectionView>((view, _) => view.UpdateChrome());
    }

    public KnowledgeSectionView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as KnowledgeModel);
        UpdateChrome();
    }

    private void Attach(KnowledgeModel? next)
    {
        // Unsubscribing first stops a replaced model from still refreshing this view.
        if (model is not null) model.PropertyChanged -= OnModelChanged;
        model = next;
        if (model is not null)
        {
            model.PropertyChanged += OnModelChanged;
            // Existing panels are kept, and the top level is looked up only when the panels are
            // used.
            model.FilePanels ??= new StorageFilePanels(() => TopLevel.GetTopLevel(this));
        }
        UpdateChrome();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateChrome();

    private void UpdateChrome()
    {
        bool embedded = SectionSidebar.GetIsVisible(this);
        // The area title appears only when embedded with a model; otherwise the fixed text is
        // used.
        MainPage.Title = embedded && model is not null ? KnowledgeAreas.Title(model.Area) : "Базы знаний";
        AreaTabs.IsVisible = !embedded;
    }
}
