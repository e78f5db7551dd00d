using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

// Боковая колонка раздела «Проекты»: каталог, машины и сервисы сверху; ниже – дерево проектов и сред,
// каждое раскрывается до первых чатов.
public sealed class ProjectsSidebarView : ProjectsHost
{
    private string? openChatId;

    /// <summary>The chat the section shows now; its row is marked.</summary>
    public string? OpenChatId
    {
        get => openChatId;
        set
        {
            if (openChatId == value) return;
            openChatId = value;
            Refresh();
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ProjectsModel model)
        {
            Compose(model.Hub, () => Build(model));
        }
    }

    private Control Build(ProjectsModel model)
    {
        ProjectsHub hub = model.Hub;
        SidebarColumn column = new();
        column.Header.Add(Ui.With(Item("Все проекты", "folder", () => model.Jump(new Destination.Catalog())),
            () => model.IsCatalog, (item, selected) => item.IsSelected = selected));
        column.Header.Add(Ui.Visible(Ui.With(Item("Машины", "server.rack", () => model.Jump(new Destination.Machines())),
            () => model.Screen is MachinesModel, (item, selected) => item.IsSelected = selected), () => hub.IsCodeEnabled));
        column.Header.Add(Ui.Visible(Ui.With(Item("Сервисы", "square.stack.3d.up", () => model.Jump(new Destination.Services())),
            () => model.Screen is ServicesBoardModel or ServiceDetailModel, (item, selected) => item.IsSelected = selected), () => hub.IsCodeEnabled));

        column.Rows.Add(Ui.Visible(Ui.With(new SidebarGroupLabel { Title = "Проекты" }, () => model.Catalog.Count,
            (label, count) => label.Count = count), () => model.Catalog.Count > 0));
        column.Rows.Add(Ui.Each(() => model.Catalog, entry => entry.Id, entry => Entry(model, entry), 1));
        column.Rows.Add(Ui.When(() => hub.LoadError is not null && model.Catalog.Count == 0,
            () => new SidebarNote { Text = "Проекты не загрузились" }));
        return column;
    }

    private static SidebarItem Item(string title, string symbol, Action action) =>
        new() { Title = title, Symbol = ProjectsIcons.Map(symbol), Command = Ui.Do(action) };

    /// <summary>A project or a stand-alone workspace, with a chevron that opens its first chats.</summary>
    private Control Entry(ProjectsModel model, CatalogEntry entry)
    {
        ProjectsTree tree = model.Hub.Tree;
        Destination target = entry.IsProject
            ? new Destination.Project(entry.Reference.Id)
            : new Destination.Workspace(entry.Reference.Id);
        SidebarItem item = Ui.With(Item(entry.Name, entry.IsProject ? "folder" : "shippingbox", () => model.Jump(target)),
            () => IsOpen(model, entry), (row, selected) => row.IsSelected = selected);
        Control chevron = Ui.Align(Ui.With(Ui.IconButton("chevron.right", "Показать чаты: " + entry.Name, () => tree.Toggle(entry)),
            () => tree.IsExpanded(entry), (button, expanded) => button.Symbol = ProjectsIcons.Map(expanded ? "chevron.down" : "chevron.right")),
            VerticalAlignment.Center);
        DockPanel line = new() { Children = { Ui.Docked(chevron, Dock.Left), item } };

        Control chats = Ui.When(() => tree.IsExpanded(entry), () => Ui.Margin(Ui.Switch(() => tree.Branch(entry), branch => Branch(model, entry, target, branch)), 24, 0, 0, 0));
        return Ui.Column(1, line, chats);
    }

    private Control? Branch(ProjectsModel model, CatalogEntry entry, Destination target, TreeBranch branch)
    {
        if (branch.Chats.Count == 0)
        {
            return branch.IsLoading ? new SidebarNote { Text = "Загрузка…" }
                : branch.Error is { } error ? new SidebarNote { Text = error }
                : branch.HasLoaded ? new SidebarNote { Text = "Чатов пока нет" }
                : null;
        }
        StackPanel rows = Ui.Column(1);
        foreach (Conversation conversation in branch.Chats.Take(ProjectsTree.VisibleChats))
        {
            rows.Children.Add(Ui.With(Item(conversation.Chat.Title, conversation.Chat.IsPinned ? "pin" : "bubble.left", () => model.Hub.OnOpenChat(conversation.Id)),
                () => OpenChatId == conversation.Id, (row, selected) => row.IsSelected = selected));
        }
        if (branch.Chats.Count > ProjectsTree.VisibleChats)
        {
            rows.Children.Add(Item("Все чаты · " + branch.Chats.Count, "ellipsis", () => model.Jump(target)));
        }
        return rows;
    }

    private static bool IsOpen(ProjectsModel model, CatalogEntry entry) => model.Screen switch
    {
        ProjectScreenModel project => entry.IsProject && project.ProjectId == entry.Reference.Id,
        WorkspaceScreenModel workspace => !entry.IsProject && workspace.WorkspaceId == entry.Reference.Id,
        _ => false,
    };
}
