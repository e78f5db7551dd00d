namespace Zenvivia.Core.Chat;

public sealed partial class VoiceModeModel {
    /// <summary>
    /// Answers one thing the user said. The capability question and window phrases are answered
    /// locally (and saved to the session's history); everything else goes to the model, whose
    /// reply is spoken sentence by sentence as it streams. Directives in the reply are never
    /// spoken: this app has no window to show things in, and orchestration belongs to the chat.
    /// </summary>
    private async Task AnswerAsync(string said, int turn, CancellationToken cancellation) {
        Transcript = said;
        ClearRefusal();

        if (LocalEvent(said) is { } local) {
            string fallback = local == VoiceLocalEvent.About ? about : VoicePhrases.NoWindow;
            string? answer = await PersistLocalTurnAsync(said, local, fallback, turn, cancellation);
            if (answer is null || !IsCurrent(turn)) {
                return;
            }

            history.Add(new VoiceMessage(VoiceRole.User, said));
            history.Add(new VoiceMessage(VoiceRole.Assistant, answer));
            Reply = answer;
            Speak(answer);
            SettlePhase();
            return;
        }

        if (VoicePhrases.IsAction(said)) {
            await SpeakConfirmationAsync(VoicePhrases.Acknowledgement, turn, cancellation);
        }
        else if (VoicePhrases.IsExplain(said)) {
            SpeakAcknowledgement(VoicePhrases.ExplainAcknowledgement);
        }

        if (!IsCurrent(turn)) {
            return;
        }

        history.Add(new VoiceMessage(VoiceRole.User, said));
        isReplyDone = false;
        Reply = "";
        VoiceSession? current = session;
        VoiceDirectiveScanner scanner = new();
        string spoken = "";
        string held = "";
        bool redirected = false;
        try {
            await foreach (VoiceReplyEvent next in service.ReplyAsync([.. history], current, current is null ? null : Guid.NewGuid().ToString(), cancellation)) {
                if (!IsCurrent(turn)) {
                    return;
                }

                if (next is not VoiceReplyEvent.Delta delta) {
                    break;
                }

                VoiceDirectiveScanner.Result part = scanner.Push(delta.Text);
                redirected |= Follow(part.Directives);
                spoken += part.Speech;
                Reply = spoken.Trim();
                (IReadOnlyList<string> sentences, held) = VoiceSentences.TakeComplete(held + part.Speech);
                foreach (string sentence in sentences) {
                    Speak(sentence);
                }
            }

            VoiceDirectiveScanner.Result rest = scanner.Flush();
            redirected |= Follow(rest.Directives);
            spoken += rest.Speech;
            foreach (string chunk in VoiceSentences.Chunks(held + rest.Speech)) {
                Speak(chunk);
            }
        }
        catch (Exception failure) {
            if (!IsCurrent(turn) || failure is OperationCanceledException) {
                return;
            }

            isReplyDone = true;
            if (VoiceFailures.CreditRefusal(failure) is { } detail) {
                Refuse(detail);
            }
            else {
                Fail(Texts.ReplyFailed);
            }

            return;
        }

        if (!IsCurrent(turn)) {
            return;
        }

        Reply = spoken.Trim();
        history.Add(new VoiceMessage(VoiceRole.Assistant, Reply));
        isReplyDone = true;
        if (current is not null) {
            onChatsChanged();
        }

        // A reply that was only directives still says why nothing happened.
        if (redirected && Reply.Length == 0) {
            Reply = redirectedPhrase;
            Speak(redirectedPhrase);
        }

        SettleIfSilent();
    }

    /// <summary>The local event a phrase asks for: the capability question, or a window command.</summary>
    private static VoiceLocalEvent? LocalEvent(string said) {
        if (VoicePhrases.IsAbout(said)) {
            return VoiceLocalEvent.About;
        }

        // No window of this mode is ever open, so a window command is answered as such.
        return VoicePhrases.IsPureCommand(said) && (VoicePhrases.IsClose(said) || VoicePhrases.WindowEvent(said) is not null)
            ? VoiceLocalEvent.NoWindow
            : null;
    }

    /// <summary>Notes which phrase explains the directives of a reply; true when there were any.</summary>
    private bool Follow(IReadOnlyList<VoiceDirective> directives) {
        foreach (VoiceDirective directive in directives) {
            redirectedPhrase = directive switch {
                VoiceDirective.Show => VoicePhrases.ShowUnavailable,
                VoiceDirective.Window => VoicePhrases.NoWindow,
                _ => VoicePhrases.OrchestrationUnavailable,
            };
        }

        return directives.Count > 0;
    }

    private string redirectedPhrase = "";
}
