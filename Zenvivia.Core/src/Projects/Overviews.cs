/*
 * Groups a workspace's services with its project name, optional detail and error, and supplies
 * Russian titles and a fixed display order for the service list filters.
 */
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>Сервисы воркспейса вместе с его проектом.</summary>
public sealed record ServiceGroup(Workspace Workspace, string ProjectName)
{
    private readonly ValueList<ProjectService> services = ValueList.Create<ProjectService>();

    public string Id => Workspace.Id;

    public IReadOnlyList<ProjectService> Services
    {
        get => services;
        init => services = ValueList.From(value);
    }

    public WorkspaceDetail? Detail { get; init; }

    /// <summary>
    /// Stays false while Detail is null.
    /// </summary>
    public bool ServicesEnabled => Detail?.ServicesEnabled ?? false;

    /// <summary>Ключ проекта; для воркспейса без проекта — ключ самого воркспейса.</summary>
    public string ProjectKey => Workspace.ProjectId is { } projectId ? "project:" + projectId : "workspace:" + Workspace.Id;

    public string? Error { get; init; }
}

/// <summary>
/// Фильтры списка сервисов.
/// </summary>
public static class ServiceFilters
{
    /// <summary>
    /// Any value other than All, Running and Attention, including Stopped, gets the stopped title.
    /// </summary>
    public static string Title(this ServiceFilter filter) => filter switch
    {
        ServiceFilter.All => "Все",
        ServiceFilter.Running => "Работают",
        ServiceFilter.Attention => "Требуют внимания",
        _ => "Остановлены",
    };

    /// <summary>
    /// Lists every filter once, in the order they are offered.
    /// </summary>
    public static IReadOnlyList<ServiceFilter> All { get; } =
        [ServiceFilter.All, ServiceFilter.Running, ServiceFilter.Attention, ServiceFilter.Stopped];
}
