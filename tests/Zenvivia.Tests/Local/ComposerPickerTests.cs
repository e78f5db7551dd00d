using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.UI.App;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Local;
using Zenvivia.UI.Screen;

namespace Zenvivia.Tests.Local;

/// <summary>The composer's folder strip and mode menu, opened headless over the composer's own model.</summary>
public sealed class ComposerPickerTests
{
    [AvaloniaFact]
    public void TheStripShowsTheChatsFolderAndFullAccessIsAskedBeforeItIsChosen()
    {
        var composer = new ComposerLocalWork
        {
            Context = new ComposerContext
            {
                Folders = [new ComposerContext.Folder("ws-1", "work", "~/work")],
                Place = ExecutionPlace.ThisComputer,
                FolderId = "ws-1",
                DefaultFolderPath = "~/Zenvivia",
            },
        };
        var window = new Window { Content = new StackPanel { Children = { new FolderStrip(), new ModeMenu() } }, DataContext = composer };
        window.Show();
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        Assert.Contains("work", texts);
        Assert.Contains(PermissionModes.Title(PermissionMode.Ask), texts);

        ComposerContext? chosen = null;
        FullAccessOffer? offer = null;
        composer.ContextChosen += context => chosen = context;
        composer.FullAccessRequested += asked => offer = asked;
        composer.ModeMenu.Single(entry => entry.Title == PermissionModes.Title(PermissionMode.Full)).Choose!();
        Assert.Null(chosen);
        Assert.False(offer!.IsDefault);
        offer.Confirm();
        Assert.Equal(PermissionMode.Full, chosen!.Mode);
        composer.ModeMenu.Single(entry => entry.Title == PermissionModes.Title(PermissionMode.Sandbox)).Choose!();
        Assert.Equal(PermissionMode.Sandbox, chosen.Mode);
    }

    [AvaloniaFact]
    public async Task TheChatsComposerPicksAnotherFolderAndShowsItsModeAndScreenStrip()
    {
        await using var session = await LocalSession.StartAsync();
        var picker = new LocalWorkModelTests.Picker(session.Folder);
        var state = new ComposerState();
        var coordinator = new LocalWorkCoordinator(new LocalWorkModel(picker, picker, action => action()),
            () => new OpenChat { ChatId = "chat-1", IsStarted = true }, composer: state.LocalWork);
        await coordinator.StartAsync(new LocalEnvironmentAdapter(session.Engine, action => action()), Path.Combine(session.Root, "ui"));
        state.ScreenStrip.Choice = new ScreenChoice(ScreenChoiceState.Available);
        var window = new Window { Content = new ComposerView { DataContext = state } };
        window.Show();
        Assert.True(window.GetVisualDescendants().OfType<ScreenStripControl>().Single().IsEffectivelyVisible);

        var strip = window.GetVisualDescendants().OfType<FolderStrip>().Single();
        strip.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "FolderButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        strip.Menu!.Items.OfType<MenuItem>().Single(item => (string?)item.Header == ComposerLocalWork.OtherFolderTitle).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await LocalSession.Until(() => state.LocalWork.FolderTitle == "work");
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(window.GetVisualDescendants().OfType<ModeMenu>().Single().IsEffectivelyVisible);
        await coordinator.StopAsync();
    }
}
