/*
 * Turns a meeting's raw data into speakers and transcript segments, then derives display labels,
 * participant groups, edit targets and plain text from them. Document calls Parse, which first
 * runs ReconcileSpeakers to merge participants into speakers. Parse then builds segments either
 * from structured transcript lines or by splitting the raw transcript text and matching "Name:
 * text" lines against known names. The other public methods take the resulting speakers and
 * segments, or the same meeting, and filter out recorder bots through MeetingRules, using the same
 * id sources that Parse uses.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Transcriber;

public static partial class TranscriptParser
{
    public static MeetingDocument Document(Meeting meeting, IReadOnlyList<DirectoryUser> directory)
    {
        // Parse returns mutable lists, so hiding bots and swapping the segment list below do not
        // copy anything before the final record is built.
        var (speakers, segments) = Parse(meeting, directory);

        var recorderBotIds = MeetingRules.RecorderBotIds(meeting);
        for (var index = 0; index < speakers.Count; index++)
        {
            var speaker = speakers[index];
            // A speaker is hidden if its name looks like a recorder bot or if its own id or any
            // alias id is a known bot id; hidden speakers stay in the document so segments can
            // still resolve them.
            if (MeetingRules.IsRecorderBotName(speaker.Name) ||
                recorderBotIds.Contains(speaker.Id) ||
                speaker.AliasIds.Any(recorderBotIds.Contains))
            {
                speakers[index] = speaker with { IsHidden = true };
            }
        }

        // With no structured lines and no attributed segment, parsed pieces add nothing over the
        // raw text, so the whole transcript becomes one segment.
        if (meeting.TranscriptLines.Count == 0 &&
            !segments.Any(segment => segment.SpeakerId is not null) &&
            !string.IsNullOrEmpty(meeting.Transcript))
        {
            segments = [new TranscriptSegment(meeting.Id + "-transcript", meeting.Transcript)];
        }

        // The directory name wins; the recipient entry for the organizer is only the fallback.
        var organizerName = (directory.FirstOrDefault(user => user.Id == meeting.UserId)?.Name ??
                             meeting.Recipients.FirstOrDefault(recipient => recipient.UserId == meeting.UserId)?.Name);

        // The cast truncates, so 90.7 seconds gives 90; a missing time or an end before the start
        // gives null.
        int? durationSeconds = meeting.StartedAt is { } startedAt &&
                               meeting.EndedAt is { } endedAt &&
                               endedAt >= startedAt
            ? (int)(endedAt - startedAt).TotalSeconds
            : null;

        return new MeetingDocument([.. speakers], [.. segments])
        {
            OrganizerName = organizerName,
            DurationSeconds = durationSeconds,
        };
    }

    /// <summary>
    /// Builds one speaker per participant identity, then adds ids known only from SpeakerIds or
    /// SpeakerMap, then picks the best name for each.
    /// </summary>
    private static List<MeetingSpeaker> ReconcileSpeakers(Meeting meeting)
    {
        // Counts the diarization voices (SPEAKER_n ids) matched to each user, which decides below
        // whether those voices merge.
        var aliasIdsByMatchedUser = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var person in meeting.Participants)
        {
            if (person.MatchedUserId is not { } matchedUserId || !IsDiarizationVoice(person.Id)) continue;
            if (!aliasIdsByMatchedUser.TryGetValue(matchedUserId, out var ids))
            {
                aliasIdsByMatchedUser[matchedUserId] = ids = [];
            }
            ids.Add(person.Id);
        }

        var speakers = new List<MeetingSpeaker>();
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var person in meeting.Participants)
        {
            // When a user has two or more matched voices, each voice keeps its own speaker; e.g.
            // SPEAKER_0 and SPEAKER_1 both matched to u1 stay separate, while a single SPEAKER_0
            // and a non-voice participant matched to u1 share the key user:u1 and merge.
            var hasReliableAliasIds = IsDiarizationVoice(person.Id) &&
                                      person.MatchedUserId is { } matchedUserId &&
                                      (aliasIdsByMatchedUser.GetValueOrDefault(matchedUserId)?.Count ?? 0) > 1;
            var key = person.MatchedUserId is not null && !hasReliableAliasIds
                ? $"user:{person.MatchedUserId}"
                : $"participant:{person.Id}";
            // On merge the first participant keeps the id and display name, later ids become
            // aliases, and the role is taken from the first participant that has one.
            if (indexById.TryGetValue(key, out var existing))
            {
                var speaker = speakers[existing];
                speakers[existing] = speaker with
                {
                    AliasIds = speaker.AliasIds.Contains(person.Id) ? speaker.AliasIds : speaker.AliasIds.Adding(person.Id),
                    Role = speaker.Role.Length == 0 ? person.Role ?? "" : speaker.Role,
                };
            }
            else
            {
                indexById[key] = speakers.Count;
                speakers.Add(new MeetingSpeaker(person.Id, person.DisplayName)
                {
                    AliasIds = [person.Id],
                    Role = person.Role ?? "",
                });
            }
        }

        List<string> speakerIds = [.. meeting.SpeakerIds, .. SortedKeys(meeting.SpeakerMap)];
        // Extra ids keep their SpeakerIds order, then the sorted map keys; duplicates and ids some
        // speaker already answers to are skipped.
        foreach (var id in Unique(speakerIds).Where(id => !speakers.Any(speaker => speaker.Answers(id))))
        {
            speakers.Add(new MeetingSpeaker(id, NonEmpty(meeting.SpeakerMap.Get(id)) ?? id) { AliasIds = [id] });
        }

        for (var index = 0; index < speakers.Count; index++)
        {
            var speaker = speakers[index];
            // Guards speakers with no aliases, so the name search still has the speaker's own id.
            var aliases = speaker.AliasIds.Count > 0 ? speaker.AliasIds : (IReadOnlyList<string>)[speaker.Id];
            // A non-blank display name from the transcript lines beats a mapped name, which beats
            // the participant display name.
            var matchedLineName = meeting.TranscriptLines.FirstOrDefault(line => line.SpeakerId is { } id &&
                aliases.Contains(id) && TranscriptParser.NonBlank(line.DisplayName) is not null)?.DisplayName;
            var mappedName = aliases.Select(meeting.SpeakerMap.Get).OfType<string>().FirstOrDefault(name => TranscriptParser.NonBlank(name) is not null);
            speakers[index] = speaker with { Name = matchedLineName ?? mappedName ?? speaker.Name };
        }

        return speakers;
    }

    /// <summary>
    /// Returns speakers and segments; segment ids embed the meeting id so they stay unique across
    /// meetings.
    /// </summary>
    internal static (List<MeetingSpeaker> Speakers, List<TranscriptSegment> Segments) Parse(Meeting meeting, IReadOnlyList<DirectoryUser> directory)
    {
        var speakers = ReconcileSpeakers(meeting);
        List<TranscriptSegment> segments = [];
        if (meeting.TranscriptLines.Count > 0)
        {
            foreach (var line in meeting.TranscriptLines)
            {
                // Lines with a display name but no speaker id get a speaker id built from the line
                // index, so the name still becomes a speaker.
                var speakerId = line.SpeakerId ?? (line.DisplayName is not null ? $"line-speaker-{line.Index}" : null);
                if (speakerId is not null && !speakers.Any(speaker => speaker.Answers(speakerId)))
                {
                    speakers.Add(new MeetingSpeaker(speakerId, line.DisplayName ?? meeting.SpeakerMap.Get(speakerId) ?? speakerId));
                }

                var range = TimeRange(line.Text);
                // Line times are used only when finite and non-negative; otherwise times come from
                // a "start - end:" prefix in the text.
                double? start = line.StartSeconds is { } lineStart && double.IsFinite(lineStart) && lineStart >= 0
                    ? lineStart
                    : range?.Start;
                // A line end before the start is dropped in favour of the parsed range end, and
                // the end is cleared again if it still precedes the start.
                double? end = start is { } startSeconds && line.EndSeconds is { } lineEnd && double.IsFinite(lineEnd) && lineEnd >= startSeconds
                    ? lineEnd
                    : null;
                end ??= range?.End;
                // When a range was parsed the segment text loses the time prefix, and SourceText
                // keeps the untouched line.
                segments.Add(new TranscriptSegment($"{meeting.Id}-line-{line.Index}", range?.Text ?? line.Text)
                {
                    SpeakerId = speakerId,
                    StartSeconds = start,
                    EndSeconds = start is { } segmentStart && end is { } segmentEnd && segmentEnd >= segmentStart ? end : null,
                    LineIndex = line.Index,
                    SourceText = range is null ? null : line.Text,
                });
            }
            return (speakers, segments);
        }

        // Candidate names from recipients and directory users serve only for matching; a candidate
        // joins speakers only once a line names it.
        var known = new List<MeetingSpeaker>(speakers);
        foreach (var person in meeting.Recipients.Select(recipient => (Id: recipient.UserId, recipient.Name))
                     .Concat(directory.Select(user => (user.Id, user.Name))))
        {
            var participant = meeting.Participants.FirstOrDefault(item => item.MatchedUserId == person.Id);
            var matched = participant is null ? null : speakers.FirstOrDefault(speaker => speaker.Answers(participant.Id));
            // A person whose matched participant is already a reconciled speaker reuses that
            // speaker's id, so text segments and reconciled speakers share ids.
            var speakerId = matched?.Id ?? $"user-{person.Id}";
            if (!known.Any(candidate => candidate.Id == speakerId))
            {
                known.Add(new MeetingSpeaker(speakerId, person.Name));
            }
        }

        // Windows line endings are folded first so no line keeps a trailing carriage return.
        foreach (var line in (meeting.Transcript ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var range = TimeRange(line);
            var speakerLine = ParseSpeakerLine(range?.Text ?? line);
            var name = speakerLine?.Name.Trim(' ', '\t');
            var normalized = name is null ? "" : Normalize(name);
            var exact = known.Where(candidate => Normalize(candidate.Name) == normalized).ToList();
            // A line name may equal only the first word of a candidate, e.g. "anna" matches "Anna
            // Petrova".
            var compatible = name is null ? [] : known.Where(candidate => FirstWord(Normalize(candidate.Name)) == normalized).ToList();
            MeetingSpeaker? speaker = null;
            // An exact match must be unique, and a first-word match counts only when no exact
            // match exists; two candidates with the same name leave the line unattributed.
            if (exact.Count == 1)
            {
                speaker = exact[0];
            }
            else if (exact.Count == 0 && compatible.Count == 1)
            {
                speaker = compatible[0];
            }
            else if (name is not null && exact.Count == 0 && NumberedSpeaker().IsMatch(name))
            {
                speaker = new MeetingSpeaker("speaker-" + normalized, name);
            }

            var segmentId = $"{meeting.Id}-segment-{segments.Count}";
            if (speakerLine is not null && speaker is not null)
            {
                if (!speakers.Any(known => known.Id == speaker.Id)) speakers.Add(speaker);
                // The time range may sit before the name or inside the spoken text after the
                // colon.
                var timedText = range ?? TimeRange(speakerLine.Text);
                segments.Add(new TranscriptSegment(segmentId, range is null ? timedText?.Text ?? speakerLine.Text : speakerLine.Text)
                {
                    SpeakerId = speaker.Id,
                    StartSeconds = timedText?.Start ?? (speakerLine.Time is { } time ? Seconds(time) : null),
                    EndSeconds = timedText?.End,
                    SourceText = timedText is null ? null : range is not null ? line : speakerLine.Text,
                });
            }
            else if (range is not null)
            {
                segments.Add(new TranscriptSegment(segmentId, range.Text)
                {
                    StartSeconds = range.Start,
                    EndSeconds = range.End,
                    SourceText = line,
                });
            }
            else if (speakerLine is not null && name is not null)
            {
                // A name with no matching speaker keeps the whole line, name included, as
                // unattributed text.
                segments.Add(new TranscriptSegment(segmentId, line));
            }
            else if (segments.Count > 0)
            {
                var last = segments[^1];
                segments[^1] = last with
                {
                    Text = last.Text + "\n" + line,
                    SourceText = last.SourceText is null ? null : last.SourceText + "\n" + line,
                };
            }
            else if (!string.IsNullOrWhiteSpace(line))
            {
                segments.Add(new TranscriptSegment(meeting.Id + "-transcript", line));
            }
        }

        return (speakers, segments);
    }

    /// <summary>
    /// Splits visible people into the participants from the filtered source kind and speakers known
    /// by id.
    /// </summary>
    public static ParticipantGroups GroupParticipants(Meeting meeting, IReadOnlyList<MeetingSpeaker> speakers)
    {
        var recorderBotIds = MeetingRules.RecorderBotIds(meeting);
        // This first group is rebuilt from participants, not from the reconciled speakers, so it
        // carries no aliases or hidden flags.
        List<MeetingSpeaker> telemost = meeting.Participants
            .Where(person => person.Source == ParticipantSource.Telemost &&
                             !recorderBotIds.Contains(person.Id) &&
                             !MeetingRules.IsRecorderBotName(person.DisplayName))
            .Select(person => new MeetingSpeaker(person.Id, person.DisplayName) { Role = person.Role ?? "" })
            .ToList();

        List<string> idValues =
        [
            .. meeting.SpeakerIds,
            .. SortedKeys(meeting.SpeakerMap),
            .. meeting.TranscriptLines.Select(line => line.SpeakerId).OfType<string>(),
            .. meeting.Participants.Where(person => person.Source == ParticipantSource.Speaker).Select(person => person.Id),
        ];
        var speakerIds = Unique(idValues);
        List<MeetingSpeaker> speaker;
        // With no speaker ids anywhere, every speaker not already in the first group forms the
        // second group.
        if (speakerIds.Count == 0)
        {
            speaker = speakers.Where(item => !telemost.Any(person => person.Id == item.Id)).ToList();
        }
        else
        {
            speaker = [];
            // Each unique id gets its own entry, so two ids that one speaker answers to give two
            // entries sharing that speaker's aliases.
            foreach (var id in speakerIds)
            {
                var source = speakers.FirstOrDefault(item => item.Answers(id));
                var name = NonEmpty(meeting.SpeakerMap.Get(id)) ?? source?.Name ?? id;
                speaker.Add(new MeetingSpeaker(id, name)
                {
                    AliasIds = source?.AliasIds ?? [],
                    Role = source?.Role ?? "",
                    IsHidden = source?.IsHidden == true || recorderBotIds.Contains(id),
                });
            }
        }

        // Drops hidden entries and any entry whose final name looks like a recorder bot.
        ValueArray<MeetingSpeaker> Visible(IEnumerable<MeetingSpeaker> list) => [.. list.Where(speaker => !speaker.IsHidden && !MeetingRules.IsRecorderBotName(speaker.Name))];
        return new ParticipantGroups(Visible(telemost), Visible(speaker));
    }

    /// <summary>
    /// Returns the plain name unless it is empty, equals the fixed literal placeholder, or is
    /// shared by another visible speaker.
    /// </summary>
    public static string Label(MeetingSpeaker speaker, IReadOnlyList<MeetingSpeaker> among)
    {
        var name = speaker.Name.Trim();
        var normalized = Normalize(name);
        var duplicated = among.Where(item => !item.IsHidden && !MeetingRules.IsRecorderBotName(item.Name)).ToList();
        if (!(normalized.Length == 0 || normalized == "имя не указано" || duplicated.Any(item => item.Id != speaker.Id && Normalize(item.Name) == normalized)))
        {
            return name;
        }

        // Disambiguates with diarization ids, e.g. two visible "Anna" speakers with ids SPEAKER_0
        // and SPEAKER_1 give "SPEAKER_1 · Anna".
        List<string> technical = [.. Unique([speaker.Id, .. speaker.AliasIds]).Where(id => IsDiarizationVoice(id) && Normalize(id) != normalized)];
        // Without diarization ids the prefix is a numbered literal from the 1-based position among
        // visible speakers.
        var prefix = technical.Count == 0 ? $"Участник {duplicated.FindIndex(item => item.Id == speaker.Id) + 1}" : string.Join(", ", technical);
        return string.Join(" · ", new[] { prefix, name }.Where(part => part.Length > 0));
    }

    /// <summary>
    /// Collects every non-bot id and source-filtered participant that belongs to this speaker, so
    /// an edit can update all of them.
    /// </summary>
    public static SpeakerEditTarget EditTarget(Meeting meeting, MeetingSpeaker speaker)
    {
        var aliasIds = speaker.AliasIds.Count == 0 ? [speaker.Id] : Unique([speaker.Id, .. speaker.AliasIds]);
        var aliases = aliasIds;
        var recorderBotIds = MeetingRules.RecorderBotIds(meeting);
        List<string> ids =
        [
            .. meeting.SpeakerIds,
            .. SortedKeys(meeting.SpeakerMap),
            .. meeting.Participants.Where(person => person.Source != ParticipantSource.Telemost).Select(person => person.Id),
            .. meeting.TranscriptLines.Select(line => line.SpeakerId).OfType<string>(),
        ];
        // Ids keep the order of SpeakerIds, sorted map keys, non-filtered participants, then
        // transcript lines.
        var matchingIds = Unique(ids).Where(id => aliases.Contains(id) && !recorderBotIds.Contains(id)).ToArray();
        var mappedParticipants = meeting.Participants
            .Where(person => person.Source == ParticipantSource.Telemost && aliases.Contains(person.Id) && !recorderBotIds.Contains(person.Id))
            .ToArray();
        return new SpeakerEditTarget([.. matchingIds], [.. mappedParticipants]);
    }

    /// <summary>
    /// A non-blank original transcript is returned verbatim; otherwise text is rebuilt from
    /// segments under the meeting title.
    /// </summary>
    public static string PlainText(Meeting meeting, MeetingDocument document)
    {
        if (!string.IsNullOrWhiteSpace(meeting.Transcript))
        {
            return meeting.Transcript;
        }

        var lines = document.Segments.Select(segment =>
        {
            // The "[time]" header appears only when SourceText is null, because a source line
            // already contains its own time range.
            var timestamp = segment.SourceText is null && segment.StartSeconds is { } start ? "[" + MeetingDateFormat.TranscriptTime(start) + "]" : null;
            var prefix = string.Join(" ", new[] { timestamp, document.SpeakerOf(segment)?.Name }.Where(part => !string.IsNullOrEmpty(part)));
            // Each block ends in a newline and blocks are joined by another, leaving a blank line
            // between them.
            return (prefix.Length == 0 ? "" : prefix + "\n") + (segment.SourceText ?? segment.Text) + "\n";
        });
        return string.Join("\n", [meeting.Title, "", .. lines]);
    }

    /// <summary>
    /// Parses "start - end: text" with m:ss or h:mm:ss times and a hyphen, en dash or em dash, e.g.
    /// "0:05 - 1:10: hi" gives 5, 70 and "hi"; an end before the start yields null.
    /// </summary>
    public static TranscriptTimeRange? TimeRange(string text)
    {
        var match = TimeRangeLine().Match(text);
        if (!match.Success) return null;
        var start = Seconds(match.Groups[1].Value);
        var end = Seconds(match.Groups[2].Value);
        return end < start ? null : new TranscriptTimeRange(start, end, match.Groups[3].Value);
    }

    /// <summary>
    /// Matches an optional "[h:mm:ss]" prefix, then a name of 1 to 100 characters with no colon, a
    /// colon and the rest of the line.
    /// </summary>
    private static SpeakerLineMatch? ParseSpeakerLine(string text)
    {
        var match = SpeakerLine().Match(text);
        return match.Success && match.Groups[2].Success
            ? new SpeakerLineMatch(match.Groups[1].Success ? match.Groups[1].Value : null, match.Groups[2].Value, match.Groups[3].Success ? match.Groups[3].Value : "")
            : null;
    }

    /// <summary>
    /// Parts are read as base-60 digits, e.g. "1:02:03" gives (1·60+2)·60+3 = 3723; a part that
    /// does not parse counts as 0.
    /// </summary>
    public static double Seconds(string time) => time.Split(':').Aggregate(0.0, (total, part) => total * 60 + (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0));
    public static bool IsDiarizationVoice(string id) => DiarizationVoice().IsMatch(id);
    private static string Normalize(string name) => MeetingRules.Lower(name.Trim());
    /// <summary>
    /// Splits on any whitespace; empty text gives null, so it never equals a normalized name.
    /// </summary>
    private static string? FirstWord(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    private static string? NonEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    private static IEnumerable<string> SortedKeys(ValueMap map) => map.Keys.Order(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the first occurrence of each value in input order, comparing ordinally.
    /// </summary>
    private static List<string> Unique(IEnumerable<string> values)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        return [.. values.Where(seen.Add)];
    }

    private sealed record SpeakerLineMatch(string? Time, string Name, string Text);

    [GeneratedRegex(@"^\s*(?:\[?((?:\d{1,2}:)?\d{1,2}:\d{2})\]?\s+)?([^:\n]{1,100}):\s*(.*)$")]
    private static partial Regex SpeakerLine();
    /// <summary>
    /// Matches a generic speaker word followed by a number, ignoring case, with or without a space.
    /// </summary>
    [GeneratedRegex(@"^(?:спикер|speaker|участник)\s*\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NumberedSpeaker();
    [GeneratedRegex(@"^[ \t]*((?:\d+:[0-5]\d|\d+):[0-5]\d)[ \t]*[-–—][ \t]*((?:\d+:[0-5]\d|\d+):[0-5]\d):[ \t]*(\S[\s\S]*)$")]
    private static partial Regex TimeRangeLine();
    /// <summary>
    /// Case-sensitive, so only upper-case SPEAKER_ followed by digits counts as a diarization
    /// voice.
    /// </summary>
    [GeneratedRegex("^SPEAKER_\\d+$")] private static partial Regex DiarizationVoice();
}
