/*
 * Checks how core chat data maps to UI items. A parsed media pause becomes a question whose
 * choices carry answer commands, a failed picture gets a user-facing hint, and tool actions map to
 * a kind and a state or are dropped.
 */
using Xunit;
using Zenvivia.Core.Chat;
using Zenvivia.Core.ToolActions;
using Zenvivia.UI.App;
using Zenvivia.UI.Chat;

namespace Zenvivia.Tests.Chat;

/// <summary>How the app turns the core's turn data into what the transcript and the question card show.</summary>
public sealed class ChatAdapterTests
{
    [Fact]
    public void AVideoModelPauseBecomesAModelPickerAndAFailedPictureCarriesItsHint()
    {
        var pause = Assert.IsType<TurnEvent.MediaPaused>(Assert.Single(TurnEvent.Parse(
            """{"type":"media_model_select","interrupt_id":"i1","prompt":"Выберите модель","media_type":"video","models":[{"id":"v1","label":"Видео","kind":"text_to_video"}]}"""))).Pause;
        var answers = new List<string>();
        // The answer callback receives the chosen model's id when a choice's command executes.
        var question = ChatAdapters.Question(null, pause, answers.Add, () => { })!;
        Assert.Equal(QuestionKind.VideoModel, question.Kind);
        // A text_to_video model gets the detail "по описанию".
        Assert.Equal(("v1", "по описанию"), (question.Choices[0].Value, question.Choices[0].Detail));
        question.Choices[0].AnswerCommand.Execute(null);
        Assert.Equal(["v1"], answers);

        // The failure class provider_overloaded selects the overload hint shown below.
        var failed = MessageContent.Parse("```image\n{\"status\":\"failed\",\"failure_class\":\"provider_overloaded\",\"file_id\":\"f1\"}\n```").Media.Single();
        var item = ChatAdapters.Media(failed, null);
        Assert.Equal((MediaStateKind.Failed, "Сервис генерации перегружен. Попробуйте через несколько минут или выберите другую модель."), (item.State.Kind, item.State.Hint));
    }

    [Fact]
    public void ToolActionsShowTheirKindAndStateAndHiddenToolsAreDropped()
    {
        // bash counts as a command action, and an error status shows as failed.
        var failed = ChatAdapters.Action(new ToolAction("bash", ToolActionStatus.Error))!;
        Assert.Equal((ActionKind.Command, ActionState.Failed), (failed.Kind, failed.State));
        // An mcp_ tool counts as a connector, and pending shows as running.
        var waiting = ChatAdapters.Action(new ToolAction("mcp_calendar", ToolActionStatus.Pending))!;
        Assert.Equal((ActionKind.Connector, ActionState.Running), (waiting.Kind, waiting.State));
        Assert.Null(ChatAdapters.Action(new ToolAction("todo", ToolActionStatus.Done)));
    }
}
