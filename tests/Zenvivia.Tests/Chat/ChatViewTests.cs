/*
 * Opens chat cards, the voice view, markdown rendering and the composer in a headless Avalonia
 * window on hand-built models. The tests then drive the views' buttons, commands and key events
 * and check the callbacks and text that result. Every test goes through Open, which installs
 * BindingLog as the global log sink while the window shows and pending dispatcher jobs run. Any
 * binding warning therefore fails the test. Named looks up a control by name among the visual
 * descendants.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core.Chat;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.Voice;

namespace Zenvivia.Tests.Chat;

/// <summary>The chat's cards and the voice view, opened headless on their models.</summary>
public sealed class ChatViewTests
{
    /// <summary>Opens the view in a window with binding warnings collected, and checks none came.</summary>
    private static Window Open(Control view, object? model = null)
    {
        // The previous sink is restored before asserting, so a failure does not leave the
        // collecting sink installed for later tests.
        var sink = new BindingLog();
        var previous = Logger.Sink;
        Logger.Sink = sink;
        view.DataContext = model;
        var window = new Window { Content = view, Width = 800, Height = 700 };
        window.Show();
        // Running the queued jobs lets layout and bindings settle while the sink is still
        // listening, so their warnings are caught.
        Dispatcher.UIThread.RunJobs();
        Logger.Sink = previous;
        Assert.Empty(sink.Messages);
        return window;
    }

    /// <summary>
    /// Takes the first descendant of the type with that name; First throws if there is none.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(control => control.Name == name);

    [AvaloniaFact]
    public void AQuestionCardOffersItsChoicesAndSkipAndAnswersWithTheChoiceValue()
    {
        var answers = new List<string>();
        // The attach action records "attach" and each choice records its own value, so the list
        // shows which button fired.
        var question = new PendingQuestion("i1", "Какое изображение — первый кадр?", QuestionKind.File, () => answers.Add("attach"))
        {
            Choices = [new QuestionChoice("f1", "Изображение 1", answers.Add)],
            Skip = new QuestionChoice("skip", "Пропустить", answers.Add),
        };
        var card = new QuestionCard();
        Open(card, question);

        // Only visible buttons count: the choice, the attach action and skip, three in all.
        var buttons = card.GetVisualDescendants().OfType<Button>().Where(button => button.IsEffectivelyVisible).ToList();
        Assert.Equal(3, buttons.Count);
        foreach (var button in buttons) button.Command!.Execute(null);
        // The order follows the visible buttons: the choice, then attach, then skip.
        Assert.Equal(["f1", "attach", "skip"], answers);
    }

    [AvaloniaFact]
    public void AMediaCardShowsReadyContentPollsAGenerationAndOffersRetryOnFailure()
    {
        var retried = 0;
        var ready = new MediaItem("m1", MediaItemKind.Image, MediaState.Ready)
        {
            Content = new MediaContent("f1", _ => Task.FromResult(new byte[] { 1, 2, 3 })) { Preloaded = [1, 2, 3] },
        };
        var card = new MediaCard { Item = ready };
        Open(card);
        // A ready item shows its Result panel.
        Assert.True(Named<StackPanel>(card, "Result").IsVisible);

        // Swapping in a generating item makes the card use Refresh, whose answer is a failed item
        // carrying a retry command.
        card.Item = new MediaItem("m2", MediaItemKind.Video, MediaState.Generating)
        {
            Refresh = new MediaRefresh("p1", _ => Task.FromResult<MediaItem?>(new MediaItem("m2", MediaItemKind.Video, MediaState.Failed("Сервис перегружен."))
            {
                Retry = new MediaCommand("again", () => retried++),
            })),
        };
        // Running the jobs lets the refresh task finish and the card switch to the failed item
        // before its controls are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Сервис перегружен.", Named<TextBlock>(card, "FailureHint").Text);
        // Raises the routed Click event rather than calling a command, so the card's own click
        // handling must run the retry.
        Named<Button>(card, "RetryButton").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(1, retried);
    }

    [AvaloniaFact]
    public void TheVoiceViewShowsTheModelAndTogglesTheMicrophone()
    {
        // The demo model starts in the listening phase, in which the microphone reads as on.
        var model = new VoiceModeViewModel(VoiceModeModel.Demo(VoicePhase.Listening));
        var view = new VoiceModeView();
        Open(view, model);
        Assert.True(model.IsMicrophoneOn);
        model.ToggleMicrophoneCommand.Execute(null);
        Assert.True(model.IsMicrophoneOff);
    }

    [AvaloniaFact]
    public void MarkdownRendersOneControlPerBlock()
    {
        var view = new MarkdownView { Markdown = "# Заголовок\n\nТекст с **жирным**.\n\n```cs\nvar x = 1;\n```" };
        Open(view);
        Assert.Contains(view.GetVisualDescendants().OfType<ProseText>(), text => text.Inlines?.Any(inline => inline is Avalonia.Controls.Documents.Run { Text: "жирным" }) == true);
        Assert.Contains(view.GetVisualDescendants().OfType<SelectableTextBlock>(), text => text.Text == "var x = 1;");
    }

    [AvaloniaFact]
    public void TheComposerSendsOnEnterRemovesAFileAndAsksToDictate()
    {
        // Dictation is made available so that a dictate button can be found among the visible
        // buttons.
        var state = new ComposerState { IsDictationAvailable = true };
        var sent = 0;
        var dictate = 0;
        MessageAttachment? removed = null;
        state.SendRequested += () => sent++;
        state.Voice.DictateRequested += () => dictate++;
        state.AttachmentRemoved += attachment => removed = attachment;
        state.Attachments.Add(new MessageAttachment("f1", "notes.txt"));
        var view = new ComposerView();
        var window = Open(view, state);

        var field = view.GetVisualDescendants().OfType<TextBox>().Single();
        field.Text = "Привет";
        // Enter sends: SendRequested fires once, and the typed text is still in the state for the
        // handler to read.
        field.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
        Assert.Equal(("Привет", 1), (state.Text, sent));

        var buttons = view.GetVisualDescendants().OfType<Button>().Where(button => button.IsEffectivelyVisible).ToList();
        // The dictate button is found by its automation name.
        buttons.Single(button => Avalonia.Automation.AutomationProperties.GetName(button) == "Диктовать").Command!.Execute(null);
        Assert.Equal(1, dictate);
        // The attachment's remove button is the first visible button showing the cross icon.
        buttons.First(button => button.Content is Icon { Kind: IconKind.Cross }).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("f1", removed?.Id);
        window.Close();
    }

    private sealed class BindingLog : ILogSink
    {
        public List<string> Messages { get; } = [];
        /// <summary>
        /// Collects only binding-area messages at warning level or above.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Messages.Add(messageTemplate);
        /// <summary>
        /// Appends the property values to the template, so a failure message shows them.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Messages.Add(messageTemplate + " " + string.Join(", ", propertyValues));
    }
}
