namespace Zenvivia.UI.Projects;

/// <summary>
/// The project detail tabs, matching the desktop UI's left rail.
/// </summary>
public static class WorkspaceTabs
{
    /// <summary>Russian display title for a workspace section.</summary>
    public static string Title(this WorkspaceTab tab) => tab switch
    {
        WorkspaceTab.Chats => "Чаты",
        WorkspaceTab.Files => "Файлы",
        WorkspaceTab.Diff => "Изменения",
        WorkspaceTab.Terminal => "Терминал",
        WorkspaceTab.Services => "Сервисы",
        _ => "Настройки",
    };

    /// <summary>Workspace sections in left-rail order.</summary>
    public static IReadOnlyList<WorkspaceTab> All { get; } =
    [
        WorkspaceTab.Chats,
        WorkspaceTab.Files,
        WorkspaceTab.Diff,
        WorkspaceTab.Terminal,
        WorkspaceTab.Services,
        WorkspaceTab.Settings,
    ];
}

/// <summary>
/// A navigation destination, kept as a small value type.
/// </summary>
public abstract record Destination
{
    /// <summary>
    /// Only derived records such as the nested cases below can be created. Record equality compares
    /// the runtime type and member values, so any two Back instances are equal, and Workspace("a")
    /// equals Workspace("a", WorkspaceTab.Chats) because the tab defaults to Chats. Workspace and
    /// Project hold different tab types and never compare equal.
    /// </summary>
    protected Destination()
    {
    }

    /// <summary>Drops the current page and restores the previous one.</summary>
    public sealed record Back : Destination;

    /// <summary>The project catalogue.</summary>
    public sealed record Catalog : Destination;

    /// <summary>
    /// The workspace: a project with its left tab rail (Чаты/Файлы/Изменения/
    /// Терминал/Сервисы/Настройки) and its content.
    /// </summary>
    public sealed record Workspace(string Id, WorkspaceTab Tab = WorkspaceTab.Chats) : Destination;

    /// <summary>The machine inventory.</summary>
    public sealed record Machines : Destination;

    /// <summary>All services, grouped.</summary>
    public sealed record Services : Destination;

    /// <summary>A single managed service within its group.</summary>
    public sealed record Service(Core.Projects.ServiceGroup Group, string? ServiceName) : Destination;

    /// <summary>A project opened on one of its tabs.</summary>
    public sealed record Project(string Id, ProjectTab Tab = ProjectTab.Chats) : Destination;
}
