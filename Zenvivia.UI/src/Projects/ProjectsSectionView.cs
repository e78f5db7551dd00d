/*
 * Hosts the projects section for a ProjectsModel supplied as DataContext. Each time the context
 * becomes a ProjectsModel, Compose receives the hub and a build callback. The build registers
 * model.ActivateAsync through Ui.Live and layers the current screen under the notice overlay. The
 * screen is chosen by the runtime type of model.Screen.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

// Подраздел «Проекты» целиком: каталог и страницы его проекта, среды, машины и сервисы; поверх –
// слой уведомлений.
public sealed class ProjectsSectionView : ProjectsHost
{
    public ProjectsSectionView()
    {
        // Binds the background to the Nk.Page resource dynamically, so a change of the resource is
        // picked up.
        this[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Nk.Page");
    }

    public ProjectsSectionView(ProjectsModel model) : this()
    {
        DataContext = model;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Other DataContext values, including null, trigger no Compose here.
        if (DataContext is ProjectsModel model)
        {
            Compose(model.Hub, () => Build(model));
        }
    }

    private static Control Build(ProjectsModel model)
    {
        Ui.Live(model.ActivateAsync);
        return Ui.Layers(
            Ui.Switch(() => model.Screen, Screen(model)),
            Parts.NoticeOverlay(model.Hub));
    }

    /// <summary>
    /// Any screen not matched here, including null, shows the catalog.
    /// </summary>
    private static Func<ProjectsObservable, Control> Screen(ProjectsModel model) => screen => screen switch
    {
        ProjectScreenModel project => ProjectPageView.Build(project),
        WorkspaceScreenModel workspace => WorkspacePageView.Build(workspace),
        MachinesModel machines => MachinesView.Build(machines),
        ServicesBoardModel board => ServicesViews.Board(board),
        ServiceDetailModel detail => ServicesViews.Detail(detail),
        _ => CatalogView.Build(model)
    };
}
