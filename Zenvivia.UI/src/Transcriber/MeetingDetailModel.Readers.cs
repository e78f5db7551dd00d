/*
 * Manages reader access and the meeting's RAG folder. The reader directory is loaded on demand for
 * managers, and ReaderCandidates lists directory users who are neither the owner nor active
 * readers, so revoked readers can be granted access again. The folder choice is optimistic:
 * ragDraft holds the pending choice until the server confirms it, and it stays after a failure so
 * RetryRagTargetAsync can resend it.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvivia.UI.Transcriber;

public sealed partial class MeetingDetailModel
{
    public async Task LoadReaderDirectoryAsync()
    {
        // Only managers load the directory, and a load already in flight is not repeated.
        if (!CanManage || readerDirectoryPhase.IsLoading || IsGone) return;
        Set(ref readerDirectoryPhase, LoadPhase.Loading);
        try
        {
            var users = await Meetings.ReaderDirectoryAsync(MeetingId, Lifetime);
            // A model closed during the request keeps nothing from the result.
            if (IsGone) return;
            Set(ref readerDirectory, ValueArray.ToValueArray(users));
            Set(ref readerDirectoryPhase, LoadPhase.Loaded);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception)
        {
            Set(ref readerDirectoryPhase, LoadPhase.Failed("Не удалось загрузить сотрудников."));
        }
    }

    public IReadOnlyList<DirectoryUser> ReaderCandidates
    {
        get
        {
            if (meeting is null) return [];
            // Already-reading staff do not belong in the picker.
            var readers = new Dictionary<string, MeetingRecipient>(StringComparer.Ordinal);
            // TryAdd keeps the first recipient seen for each user id.
            foreach (var recipient in meeting.Recipients) readers.TryAdd(recipient.UserId, recipient);
            var candidates = new List<DirectoryUser>();
            // For example, an owner with id "u0", a revoked reader "u1" and an active reader "u2"
            // leave only "u1" and users who are not recipients at all.
            candidates.AddRange(readerDirectory.Where(user => user.Id != meeting.UserId
                && (!readers.TryGetValue(user.Id, out var reader) || reader.AccessRevoked)));
            return candidates;
        }
    }

    public Task<bool> GrantReaderAsync(string userId) => ChangeReaderAsync("Доступ читателя выдан", () => Meetings.GrantReaderAsync(MeetingId, userId, Lifetime));
    public Task<bool> RevokeReaderAsync(string userId) => ChangeReaderAsync("Доступ отозван", () => Meetings.RevokeReaderAsync(MeetingId, userId, Lifetime));

    async Task<bool> ChangeReaderAsync(string success, Func<Task<Meeting>> work)
    {
        if (!CanManage) return false;
        // Returns false when the user cannot manage the meeting or when the action fails. The
        // meeting list is refreshed only on success.
        var done = await owner.PerformAsync("reader", "Не удалось изменить доступ. Попробуйте ещё раз.", async () => owner.Apply(await work()), success);
        if (done) await owner.RefreshMeetingsAsync();
        return done;
    }

    // MARK: RAG folder

    /// <summary>What the picker shows now: the user's optimistic choice while a save is in flight,
    /// otherwise what the meeting says. <c>null</c> means no folder.</summary>
    public string? RagSelection => ragDraft.Set ? ragDraft.Id : meeting?.RagCollectionId;

    public async Task SetRagTargetAsync(string? collectionId)
    {
        if (isSavingRag || IsGone) return;
        // The draft is set with a true flag, so choosing "no folder" (a null id) still counts as a
        // draft, unlike the default value.
        Set(ref ragDraft, (true, collectionId));
        Set(ref ragError, null);
        Set(ref isSavingRag, true);
        try
        {
            owner.Apply(await Meetings.SetRagTargetAsync(MeetingId, collectionId, Lifetime));
            // The draft is cleared only after the server's meeting has been applied, so
            // RagSelection switches back to meeting data.
            Set(ref ragDraft, default);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception)
        {
            // The draft is kept on failure, so the picker keeps showing the choice and it can be
            // retried.
            Set(ref ragError, "Не удалось сохранить папку RAG");
        }
        finally
        {
            // The saving flag is always released, so later saves are not blocked.
            Set(ref isSavingRag, false);
        }
    }

    /// <summary>Sends the optimistic choice that last failed again.</summary>
    public async Task RetryRagTargetAsync()
    {
        if (ragDraft.Set) await SetRagTargetAsync(ragDraft.Id);
    }
}
