using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Knowledge;

namespace Zenvivia.Tests.Knowledge;

/// <summary>The section's views and every sheet opened headless on loaded models.</summary>
public sealed class KnowledgeViewTests
{
    [AvaloniaFact]
    public async Task TheSectionViewsAndEverySheetShowWithoutBindingErrors()
    {
        using var log = new BindingLog();
        await using var session = await ApiSession.StartAsync();
        var model = new KnowledgeModel(KnowledgeServices.Over(session.Api), (_, _) => Task.CompletedTask);
        var screen = new KnowledgeScreen(model);
        var window = new Window { Width = 1280, Height = 800, Content = new DockPanel { Children = { screen.Sidebar, screen.Content } } };
        DockPanel.SetDock(screen.Sidebar, Dock.Left);
        window.Show();
        void Shown() => Dispatcher.UIThread.RunJobs();

        await screen.ActivateAsync();
        model.Bases.Sheet = new BasesSheet.Create();
        Shown();
        await model.Bases.CreateAsync("Регламенты", "Для отдела продаж");
        var created = model.Bases.Bases.Single();
        model.Bases.Sheet = new BasesSheet.Delete(created);
        Shown();
        model.Bases.Sheet = null;
        await model.Bases.OpenAsync(created);
        await model.OpenedBase!.UploadAsync([new LocalItem("план.txt", _ => Task.FromResult(Encoding.UTF8.GetBytes("Сроки"))), new LocalItem("пусто.txt", _ => Task.FromResult(Array.Empty<byte>()))]);
        Shown();
        model.OpenedBase.FileToDelete = model.OpenedBase.Files[0];
        Shown();
        Assert.NotNull(window.GetVisualDescendants().OfType<BaseFilesView>().FirstOrDefault(view => view.IsEffectivelyVisible));

        await model.SelectAsync(KnowledgeArea.Collections);
        var notes = model.Collections.Collections.Single(c => c.Name == "Заметки");
        await model.Collections.UploadAsync([new LocalItem("итоги.md", _ => Task.FromResult(Encoding.UTF8.GetBytes("Бюджет")))], notes);
        Shown();
        foreach (var sheet in new CollectionsSheet[]
        {
            new CollectionsSheet.Create(null), new CollectionsSheet.Edit(notes), new CollectionsSheet.Move(notes), new CollectionsSheet.Delete(notes),
            new CollectionsSheet.DeleteDocument(notes, model.Collections.Documents[notes.Id][0]),
        })
        {
            model.Collections.Sheet = sheet;
            Shown();
        }
        model.Collections.OpenAccess(notes);
        await model.Collections.Access!.LoadAsync();
        Shown();

        Assert.True(log.Messages.Count == 0, string.Join("\n", log.Messages.Distinct()));
    }

    [AvaloniaFact]
    public async Task ABaseOpensByAClickOnItsName()
    {
        await using var session = await ApiSession.StartAsync();
        var model = new KnowledgeModel(KnowledgeServices.Over(session.Api), (_, _) => Task.CompletedTask);
        var screen = new KnowledgeScreen(model);
        var window = new Window { Width = 1280, Height = 800, Content = screen.Content };
        window.Show();
        await screen.ActivateAsync();
        model.Bases.Sheet = new BasesSheet.Create();
        await model.Bases.CreateAsync("Регламенты", "Для отдела продаж");
        Dispatcher.UIThread.RunJobs();

        var name = window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == "Регламенты");
        var centre = name.TranslatePoint(new Point(name.Bounds.Width / 2, name.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Assert.Equal("Регламенты", model.OpenedBase?.Base.Name);
    }
}
