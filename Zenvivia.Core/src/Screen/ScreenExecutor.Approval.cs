/*
 * Two private helpers of the screen executor. One posts an approval request and waits for the
 * first of an answer or a stop. It then either returns or throws a ScreenError that matches the
 * outcome. The other gathers facts about one element for a window: its label, fingerprints,
 * optional dialog text and whether it sits in web content. Both use the shared control, reader,
 * approval and session state and the executor's cancellation token.
 */
namespace Zenvivia.Core.Screen;

/// <summary>The boundary where a run's <c>screen</c> call meets the real Mac.</summary>
public sealed partial class ScreenExecutor
{
    /// <summary>Asks the person to confirm an action and waits for the answer, a timeout or a stop.</summary>
    private async Task AwaitApprovalAsync(
        ScreenCall call,
        string intent,
        string subject,
        string place,
        GateConfirmation confirmation,
        Trace trace)
    {
        // Expiry is the creation time plus the configured lifetime. For example, created at t with
        // a 60 s lifetime and a call deadline of t+30 gives an expiry of t+30.
        var createdAt = now();
        var expiresAt = createdAt + configuration.ApprovalLifetime;
        // A request never outlives the call it was made for.
        if (call.Deadline is { } deadline && deadline < expiresAt)
        {
            expiresAt = deadline;
        }

        // The id is "req_" followed by a lowercase GUID. The request copies the call's identifiers
        // and the gate's reason and kind so that the person sees what is being asked.
        var request = new ScreenApprovalRequest
        {
            Id = "req_" + Guid.NewGuid().ToString().ToLowerInvariant(),
            CallId = call.Id,
            ChatId = call.ChatId,
            TurnId = call.TurnId,
            Actor = call.Actor,
            Action = call.Request.Action,
            Rung = call.Request.Rung,
            Intent = intent,
            Subject = subject,
            Place = place,
            Reason = confirmation.Reason,
            Kind = confirmation.Kind,
            CreatedAt = createdAt,
            ExpiresAt = expiresAt,
        };

        // The waiting state and activity are set and presented before the wait starts, so the
        // indicator shows the pending request while it is open.
        control.SetWaitingForPerson(true);
        control.SetActivity("Ждёт вашего подтверждения");
        await indicator.PresentAsync(control.Snapshot).ConfigureAwait(false);

        ScreenApprovalOutcome outcome;
        // A linked token lets the stop watcher be cancelled once an answer arrives without
        // cancelling the executor's own token.
        using (var stopWatch = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            var answer = approvals.RequestAsync(request, createdAt);
            var stopped = control.WaitForStopAsync(stopWatch.Token);
            // If the stop wins the race, the request is withdrawn by call id. The answer task is
            // still awaited afterwards, so the outcome is whatever approvals returns for it.
            if (await Task.WhenAny(answer, stopped).ConfigureAwait(false) == stopped)
            {
                approvals.Withdraw(request.CallId);
            }

            outcome = await answer.ConfigureAwait(false);
            // Cancelling the watcher ends the stop wait, which is never awaited here.
            await stopWatch.CancelAsync().ConfigureAwait(false);
        }

        control.SetWaitingForPerson(false);
        switch (outcome)
        {
            // Even on approval, cancellation is checked again, so a cancel that arrived during the
            // wait still wins.
            case ScreenApprovalOutcome.Answered answered when answered.Answer == ScreenApprovalAnswer.Approve:
                trace.ApprovedBy = ScreenApprovalSource.User;
                CheckCancelled();
                return;
            // Any answer other than Approve counts as a denial and is also recorded as coming from
            // the user.
            case ScreenApprovalOutcome.Answered:
                trace.ApprovedBy = ScreenApprovalSource.User;
                throw new ScreenError(
                    ScreenErrorCode.Denied,
                    "Человек отклонил запрос. Не повторяйте это действие, пока он сам об этом не попросит.",
                    null);
            case ScreenApprovalOutcome.Expired:
                throw new ScreenError(
                    ScreenErrorCode.ApprovalTimeout,
                    "Человек не ответил на запрос подтверждения за отведённое время.",
                    null);
            // Any other outcome becomes the stopped error when the control phase is Stopped, and a
            // Cancelled error otherwise.
            default:
                throw control.Snapshot.Phase == ControlPhase.Stopped
                    ? StoppedError
                    : new ScreenError(ScreenErrorCode.Cancelled, "Вызов отменён, пока ждал подтверждения.", null);
        }
    }

    /// <summary>Reads what is known about one element: its label, fingerprints, dialog text and web context.</summary>
    private async Task<ElementFacts> ReadElementFactsAsync(ElementToken token, uint windowId, bool needsDialog)
    {
        const int ancestorDepth = 12;

        var node = (await reader.TreeAsync(token, ReadLimits.Single, cancellation).ConfigureAwait(false)).Root;
        var ancestors = await reader.AncestorsAsync(token, ancestorDepth, cancellation).ConfigureAwait(false);
        var pressable = ElementAttributes.PressRoles.Contains(node.Attributes.Role);
        var inWebContent = ancestors.Any(ancestor => ancestor.Item2.Role == "AXWebArea");
        // The ancestor walk stopped at its limit; a search or address field may still sit in a page further up.
        if (!inWebContent && node.Attributes.IsSearchOrAddressField && ancestors.Count == ancestorDepth)
        {
            inWebContent = await reader.HasAncestorAsync(
                "AXWebArea", ancestors[ancestors.Count - 1].Item1, 80, cancellation).ConfigureAwait(false);
        }

        // ShownFingerprint is filled only when the window has a session that recorded this token;
        // otherwise it is null.
        var facts = new ElementFacts(token, node.Attributes)
        {
            Label = ElementOutline.Label(node),
            Fingerprint = ElementOutline.Fingerprint(node),
            ShownFingerprint = sessions.TryGetValue(windowId, out var session)
                && session.Shown.TryGetValue(token, out var shown)
                    ? shown
                    : null,
        };
        // Dialog texts are read only when the caller asks for them and the element has a press
        // role; otherwise they are an empty array.
        return facts with
        {
            DialogTexts = needsDialog && pressable
                ? await reader.DialogTextsAsync(ancestors, cancellation).ConfigureAwait(false)
                : Array.Empty<string>(),
            IsInWebContent = inWebContent,
        };
    }
}
