using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;
using Zenvivia.UI.Local;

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
}
