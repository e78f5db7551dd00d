/*
 * PerformAsync rebuilds the incoming call as the Core.Screen call and hands it to the injected
 * port. It then converts each progress step and the final outcome back through the static mappers
 * Progress, Result, Code and Report. The mappers are stateless and depend only on their argument.
 * When a source value has no counterpart, they pick a default instead of failing: other steps
 * become Running, unlisted error codes become Input, and unknown approval sources become null.
 */
using System.Threading;
using System.Text.Json.Nodes;
using Zenvivia.Core.Local;
using Zenvivia.Core.Screen;
using ScreenActionCall = Zenvivia.Core.Local.ScreenActionCall;
using ScreenActionOutcome = Zenvivia.Core.Local.ScreenActionOutcome;
using ScreenActionProgress = Zenvivia.Core.Local.ScreenActionProgress;
using ScreenActionReport = Zenvivia.Core.Local.ScreenActionReport;

namespace Zenvivia.UI.App;

// Maps the injected screen port onto the shared request port and adapts the answer/step shapes
// between the two.
public sealed class ScreenActionAdapter : IScreenActionPerformer
{
    /// <summary>
    /// The injected port that does the real work; the adapter holds no other state.
    /// </summary>
    private readonly IScreenActionPerforming _bridge;

    public ScreenActionAdapter(IScreenActionPerforming bridge)
    {
        _bridge = bridge;
    }

    public async Task<ScreenActionOutcome> PerformAsync(
        ScreenActionCall call,
        Func<ScreenActionProgress, Task> progress,
        CancellationToken cancellation
        )
    {
        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // context, and only pure mapping follows it. Each step the bridge reports is converted
        // through Progress before it reaches the caller's callback.
        global::Zenvivia.Core.Screen.ScreenActionOutcome outcome = await _bridge.PerformAsync(
            new global::Zenvivia.Core.Screen.ScreenActionCall(call.Id,  call.Action,  call.Arguments,  call.ChatId)
                {
                    // A missing actor stays null; otherwise its Type and Id are copied into a new
                    // ScreenCallActor.
                    Actor =  call.Actor is { } actor
                                 ?
                             new ScreenCallActor(actor.Type,  actor.Id)
                                 :
                           null,
                    TurnId =  call.TurnId,
                    Deadline =  call.Deadline,
                },
            step =>  progress(Progress(step)),
            cancellation
            ).ConfigureAwait(false);
        return new ScreenActionOutcome(Result(outcome.Result),  Report(outcome.Report));
    }

    /// <summary>
    /// WaitingForPerson keeps its request id and request, and Paused maps to Paused; every other
    /// step type is reported as Running.
    /// </summary>
    internal static ScreenActionProgress Progress(global::Zenvivia.Core.Screen.ScreenActionProgress progress) => progress switch
    {
        global::Zenvivia.Core.Screen.ScreenActionProgress.WaitingForPerson w =>
            new ScreenActionProgress.WaitingForPerson(w.RequestId, w.Request),
        global::Zenvivia.Core.Screen.ScreenActionProgress.Paused =>  new ScreenActionProgress.Paused(),
        _ =>  new ScreenActionProgress.Running(),
    };

    /// <summary>
    /// A null Error means success carrying Value. Any error becomes a failure with its code mapped
    /// through Code, its message kept, and the permission's WireName, or null when no permission is
    /// attached.
    /// </summary>
    internal static ActionOutcome<JsonNode> Result(ScreenOutcome<JsonNode> result) => result.Error switch
    {
        null =>  ActionOutcome<JsonNode>.Success(result.Value),
        { } error =>  ActionOutcome<JsonNode>.Failure(new ActionError(Code(error.Code),  error.Message,
                                                             error.Permission?.WireName)),
    };

    /// <summary>
    /// Each code keeps its name. Any code not listed (Obscured) falls back to Input.
    /// </summary>
    internal static ActionErrorCode Code(ScreenErrorCode code) => code switch
    {
        ScreenErrorCode.Unsupported =>  ActionErrorCode.Unsupported,
        ScreenErrorCode.NotFound =>  ActionErrorCode.NotFound,
        ScreenErrorCode.Denied =>  ActionErrorCode.Denied,
        ScreenErrorCode.Cancelled =>  ActionErrorCode.Cancelled,
        ScreenErrorCode.Stale =>  ActionErrorCode.Stale,
        ScreenErrorCode.Internal =>  ActionErrorCode.Internal,
        ScreenErrorCode.Paused =>  ActionErrorCode.Paused,
        ScreenErrorCode.PermissionRequired =>  ActionErrorCode.PermissionRequired,
        ScreenErrorCode.ApprovalTimeout =>  ActionErrorCode.ApprovalTimeout,
        _ =>  ActionErrorCode.Input,
    };

    /// <summary>
    /// Summary, Place, Application and Rung are copied unchanged. ApprovedBy maps User, Rule and
    /// Mode by name and turns any other value into null.
    /// </summary>
    internal static ScreenActionReport Report(global::Zenvivia.Core.Screen.ScreenActionReport report) => new()
    {
        Summary = report.Summary,
        Place = report.Place,
        Application = report.Application,
        Rung = report.Rung,
        ApprovedBy = report.ApprovedBy switch
        {
            global::Zenvivia.Core.Screen.ScreenApprovalSource.User =>  ApprovalSource.User,
            global::Zenvivia.Core.Screen.ScreenApprovalSource.Rule =>  ApprovalSource.Rule,
            global::Zenvivia.Core.Screen.ScreenApprovalSource.Mode =>  ApprovalSource.Mode,
            _ =>  null,
        },
    };
}
