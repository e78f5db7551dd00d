/*
 * Handles loading, generating and editing the summary, the list of summary models, and the
 * participant, recipient, access and publishing actions with their attention count. The summary
 * and model phases only go to Loading or Failed while nothing is cached, so a refresh keeps
 * showing the previous data. Generating and saving share the "summary" busy key, which
 * CanGenerateSummary checks. Participant, access and publishing actions send the meeting they get
 * back to owner.Apply.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvivia.UI.Transcriber;

public sealed partial class MeetingDetailModel
{
    public async Task RefreshSummaryAsync()
    {
        // Without transcript text there is nothing to summarize, so no request is made.
        if (!HasTranscriptText || IsGone) return;
        // A refresh with a cached summary keeps the current phase instead of showing a loading
        // state.
        if (summary is null) Set(ref summaryPhase, LoadPhase.Loading);
        try
        {
            var loaded = await Meetings.SummaryAsync(MeetingId, Lifetime);
            if (IsGone) return;
            Set(ref summary, loaded);
            Set(ref summaryPhase, LoadPhase.Loaded);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception)
        {
            // A failed refresh is shown only when there is no earlier summary to keep.
            if (summary is null) Set(ref summaryPhase, LoadPhase.Failed("Не удалось загрузить саммари."));
        }
    }

    public async Task LoadSummaryModelsAsync()
    {
        // Models are fetched only for managers, and only when the meeting has transcript text and
        // the model is not gone.
        if (!CanManage || (summary is null && !HasTranscript) || string.IsNullOrEmpty(meeting?.Transcript) || IsGone) return;
        // A list that has already loaded stays Loaded during a reload.
        if (!summaryModelsPhase.IsLoaded) Set(ref summaryModelsPhase, LoadPhase.Loading);
        try
        {
            var models = await Meetings.SummaryModelsAsync(MeetingId, Lifetime);
            if (IsGone) return;
            Set(ref summaryModels, ValueArray.ToValueArray(models));
            Set(ref summaryModelsPhase, LoadPhase.Loaded);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception)
        {
            // A failure is reported only when no earlier list is available.
            if (summaryModels.Count is 0) Set(ref summaryModelsPhase, LoadPhase.Failed("Не удалось загрузить модели."));
        }
    }

    public bool IsSummaryFailed => summary?.Status == SummaryStatus.Failed;
    public bool IsSummaryGenerating => summary?.IsGenerating == true;

    /// <summary>
    /// A failed summary takes priority, then an existing text offers regeneration, and otherwise
    /// creation.
    /// </summary>
    public string GenerationLabel => IsSummaryFailed ? "Продолжить обработку"
        : summary?.HasText == true ? "Перегенерировать саммари"
        : "Создать саммари";

    /// <summary>The selected model, else the stored one, as long as it is still offered; empty otherwise.</summary>
    public string EffectiveSummaryModel
    {
        get
        {
            // For example, with no selection, a stored model "m1" and offered models [m1, m2], the
            // result is "m1". A stored "m3" that is no longer offered gives "".
            var wanted = selectedSummaryModel ?? summary?.ModelId ?? "";
            return summaryModels.Any(model => model.Id == wanted) ? wanted : "";
        }
    }

    /// <summary>
    /// Generation also needs a non-empty model list whose last load did not fail.
    /// </summary>
    public bool CanGenerateSummary => !IsBusy("summary") && !IsSummaryGenerating
        && summaryModels.Count > 0 && summaryModelsPhase.Failure is null;

    /// <summary>The bottom action: retry a failed summary outright, otherwise ask first.</summary>
    public async Task RequestGenerationAsync()
    {
        // Nothing happens when no summary exists yet.
        if (summary is null) return;
        if (summary.Status == SummaryStatus.Failed)
        {
            IsSummaryExpanded = true;
            // A failed summary is retried at once with the stored model, and the summary decides
            // whether the retry regenerates.
            await GenerateAsync(regenerate: summary.RetryRequiresRegeneration, new SummaryModelChoice.Keep());
        }
        else
        {
            // Any other state opens the confirmation sheet, which later calls
            // ConfirmGenerationAsync.
            owner.Sheet = new TranscriberSheet.SummaryGenerate();
        }
    }

    /// <summary>Generates after the confirmation sheet; regenerating overwrites the stored summary.</summary>
    public async Task ConfirmGenerationAsync()
    {
        // An empty effective model falls back to automatic model choice.
        var choice = EffectiveSummaryModel is { Length: > 0 } id ? (SummaryModelChoice)new SummaryModelChoice.Model(id) : new SummaryModelChoice.Automatic();
        // Regeneration is requested only when a stored summary already has text.
        await GenerateAsync(regenerate: summary is { HasText: true }, choice);
    }

    async Task GenerateAsync(bool regenerate, SummaryModelChoice model)
    {
        // After the request, the returned status is written into the summary and its error is
        // cleared. When no summary exists, one with the default status is created first.
        if (!await owner.PerformAsync("summary", "Не удалось запустить саммари", async () =>
            { var status = await Meetings.GenerateSummaryAsync(MeetingId, regenerate, model, Lifetime); Set(ref summary, (summary ?? new MeetingSummary(default(SummaryStatus))) with { Status = status, Error = null }); }, null, true))
            return;
        // On success, any edit draft is dropped, the confirmation sheet is closed if it is open,
        // and the summary is fetched again.
        SummaryDraft = null;
        if (owner.Sheet is TranscriberSheet.SummaryGenerate) owner.Sheet = null;
        await RefreshSummaryAsync();
    }

    // MARK: Editing the summary

    public void StartEditingSummary()
    {
        if (summary is not { HasText: true } current) return;
        IsSummaryExpanded = true;
        // The draft keeps UpdatedAt as its version, which SaveSummaryAsync sends with the edited
        // text.
        SummaryDraft = new SummaryDraft(current.Text, current.UpdatedAt);
    }

    public async Task SaveSummaryAsync()
    {
        // Blank drafts are not sent. The draft is cleared only inside the action, after the saved
        // summary has been stored.
        if (summaryDraft is not { } draft || string.IsNullOrWhiteSpace(draft.Text)) return;
        await owner.PerformAsync("summary", "Не удалось сохранить. Возможно, саммари уже изменено — обновите данные.", async () =>
            { var saved = await Meetings.EditSummaryAsync(MeetingId, draft.Text, draft.Version, Lifetime); Set(ref summary, saved); SummaryDraft = null; }, "Саммари сохранено");
    }

    // MARK: Participants

    public Task<bool> NameSpeakerAsync(string speakerId, SpeakerNameSelection selection)
        => owner.PerformAsync("participant", "Не удалось сохранить изменения. Попробуйте ещё раз.", async () => owner.Apply(await Meetings.NameSpeakerAsync(MeetingId, speakerId, selection, Lifetime)));

    public Task<bool> SaveRoleAsync(string participantId, string role)
        => owner.PerformAsync("participant", "Не удалось сохранить изменения. Попробуйте ещё раз.", async () => owner.Apply(await Meetings.SetParticipantRoleAsync(MeetingId, participantId, role, Lifetime)));

    public IReadOnlyList<MeetingRecipient> Recipients
    {
        get
        {
            var recipients = new List<MeetingRecipient>();
            // Recipients whose access was revoked are left out.
            recipients.AddRange((meeting?.Recipients ?? []).Where(recipient => !recipient.AccessRevoked));
            return recipients;
        }
    }

    public IReadOnlyList<MeetingRecipient> ListedRecipients(string query)
    {
        if (meeting is null) return [];
        // Managers also see revoked recipients, except the meeting's own user. The query filter
        // applies to both groups.
        IEnumerable<MeetingRecipient> revoked = CanManage ? meeting.Recipients.Where(recipient => recipient.AccessRevoked && recipient.UserId != meeting.UserId) : [];
        return [.. Recipients.Concat(revoked).Where(recipient => MeetingRules.MatchesPerson(recipient.Name, recipient.Email, query))];
    }

    public IReadOnlyList<MeetingAccessRequest> PendingJoinRequests
        => CanManage ? [.. meeting!.JoinRequests.Where(request => request.Status == AccessRequestStatus.Pending)] : [];

    public IReadOnlyList<MeetingParticipant> UnresolvedParticipants
    {
        get
        {
            // Lists only non-manual, non-bot participants whose match is Candidates or None, and
            // only for managers once a transcript exists.
            if (meeting is null || !CanManage || !meeting.HasTranscript) return [];
            var bots = MeetingRules.RecorderBotIds(meeting);
            return [.. meeting.Participants.Where(person => person.Source != ParticipantSource.Manual && !bots.Contains(person.Id)
                && person.Match is ParticipantMatch.Candidates or ParticipantMatch.None)];
        }
    }

    public bool CanRetryPublish => CanManage && MeetingRules.CanRetryPublish(meeting);

    public int AttentionCount
    {
        get
        {
            if (!CanManage || meeting is null) return 0;
            int pending = PendingJoinRequests.Count, unresolved = UnresolvedParticipants.Count;
            // For example, one pending request, no unresolved participants and two recipients with
            // publish errors give 3. With no requests, no unresolved participants and no publish
            // retry available, the result is 0 even if some recipients have publish errors.
            if (pending == 0 && unresolved == 0 && !CanRetryPublish) return 0;
            return pending + unresolved + meeting.Recipients.Count(recipient => recipient.PublishState == PublishState.Error);
        }
    }

    /// <summary>The directory narrowed to candidates when there are any, otherwise all of it.</summary>
    public IReadOnlyList<DirectoryUser> MatchCandidates(MeetingParticipant participant) => participant.CandidateUserIds.Count == 0
        ? owner.Directory
        : [.. owner.Directory.Where(user => participant.CandidateUserIds.Contains(user.Id))];

    public async Task DecideAccessAsync(string userId, bool approve)
    {
        // The busy key includes the meeting and user ids, so each decision is tracked separately.
        if (!await owner.PerformAsync("access-" + MeetingId + "-" + userId, "Не удалось изменить доступ. Попробуйте ещё раз",
            async () => owner.Apply(await Meetings.DecideAccessAsync(MeetingId, userId, approve, Lifetime)), approve ? "Доступ разрешён" : "Запрос отклонён")) return;
        // After a decision, both the incoming requests and the meeting list are refreshed.
        await owner.RefreshIncomingRequestsAsync();
        await owner.RefreshMeetingsAsync();
    }

    public async Task RetryPublishAsync()
    {
        if (!CanRetryPublish) return;
        await owner.PerformAsync("retryPublish", "Не удалось повторить публикацию",
            async () => owner.Apply(await Meetings.RetryPublishAsync(MeetingId, Lifetime)), "Публикация повторена");
    }

    public async Task MatchParticipantAsync(string participantId, string userId)
    {
        // User ids that are not in the owner's directory are ignored without a request.
        if (!owner.Directory.Any(user => user.Id == userId)) return;
        await owner.PerformAsync("match-" + participantId, "Не удалось добавить получателя",
            async () => owner.Apply(await Meetings.MatchParticipantAsync(MeetingId, participantId, userId, Lifetime)), "Транскрипт опубликован для получателя");
    }
}
