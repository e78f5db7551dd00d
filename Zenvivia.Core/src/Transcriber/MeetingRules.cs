/*
 * Applies the rules for meetings: which actions a meeting allows given its status, recorder job
 * and recipients, which list filter or search query it matches, and how participants, names and
 * statuses become Russian display text. ParticipantOptions and HasParticipant share ParticipantKey
 * and RecorderBotIds, so both skip the same recorder bots and compare the same keys. Text matching
 * lowercases through Lower with the ru-RU culture, so queries must be lowered the same way before
 * they are passed in.
 */
using System.Globalization;

namespace Zenvivia.Core.Transcriber;

public static class MeetingRules {
  public const string MasterAdminRole = "master_admin";
  public const string UnknownOwner = "владелец удалён";

  public static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

  public static readonly IReadOnlySet<MeetingStatus> ActiveStatuses = new HashSet<MeetingStatus> {
    MeetingStatus.Scheduled, MeetingStatus.Joining, MeetingStatus.WaitingForAdmission,
    MeetingStatus.HumanActionRequired, MeetingStatus.RecordingStarted,
    MeetingStatus.WaitingForRecordingFile
  };

  /// <summary>
  /// Drives the Active filter, and AttentionStatuses drives the Attention filter. The sets overlap,
  /// so one status can appear under more than one filter.
  /// </summary>
  public static readonly IReadOnlySet<MeetingStatus> ProcessingStatuses = new HashSet<MeetingStatus> {
    MeetingStatus.Joining, MeetingStatus.WaitingForAdmission, MeetingStatus.RecordingStarted,
    MeetingStatus.WaitingForRecordingFile, MeetingStatus.MediaReady, MeetingStatus.Transcribing
  };

  public static readonly IReadOnlySet<MeetingStatus> AttentionStatuses = new HashSet<MeetingStatus> {
    MeetingStatus.HumanActionRequired, MeetingStatus.Failed, MeetingStatus.RecordingNotPermitted,
    MeetingStatus.SessionExpired, MeetingStatus.HumanActionTimeout, MeetingStatus.Expired
  };

  public static bool IsTelemostUrl(string? value) {
    var candidate = (value ?? "").Trim();
    const string schemePrefix = "https://";
    if (!candidate.StartsWith(schemePrefix, StringComparison.OrdinalIgnoreCase)) return false;
    var remainder = candidate[schemePrefix.Length..];
    var pathOffset = remainder.IndexOfAny(new[] { '/', '?', '#' });
    if (pathOffset < 0) return false;
    var host = remainder[..pathOffset].ToLowerInvariant();
    if (host != "telemost.yandex.ru" && host != "telemost.360.yandex.ru") return false;
    var pathAndQuery = remainder[pathOffset..];
    if (pathAndQuery.Contains('#')) return false;
    var queryOffset = pathAndQuery.IndexOf('?');
    var path = queryOffset < 0 ? pathAndQuery : pathAndQuery[..queryOffset];
    if (!path.StartsWith("/j/", StringComparison.Ordinal)) return false;
    var identifier = path[3..];
    if (identifier.EndsWith('/')) identifier = identifier[..^1];
    // The identifier must be non-empty and may contain only ASCII letters, digits, '-' and '_'. So
    // "/j/" alone or "/j/a/b" is rejected.
    return identifier.Length > 0 &&
           identifier.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is '-' or '_');
  }

  public static MeetingPermissions Permissions(Meeting meeting, string? actorId) {
    // A null or empty actorId never counts as the owner, even if UserId is empty.
    var isOwner = !string.IsNullOrEmpty(actorId) && actorId == meeting.UserId;
    // CanManage and CanDelete from the meeting win when they are set; only a null value falls back
    // to ownership.
    return new MeetingPermissions(meeting.CanManage ?? isOwner, meeting.CanDelete ?? isOwner);
  }

  /// <summary>
  /// A Joining meeting can be cancelled only once a recorder job exists.
  /// </summary>
  public static bool CanCancel(Meeting meeting) =>
    meeting.Status == MeetingStatus.Scheduled ||
    (meeting.Status == MeetingStatus.Joining && meeting.RecorderJobId is not null);

  /// <summary>
  /// The or-pattern binds inside the is-expression, so the job check applies to all four statuses.
  /// </summary>
  public static bool CanStopBot(Meeting meeting) =>
    meeting.RecorderJobId is not null && meeting.Status is MeetingStatus.Joining
      or MeetingStatus.WaitingForAdmission or MeetingStatus.HumanActionRequired
      or MeetingStatus.RecordingStarted;

  /// <summary>
  /// Revoked recipients are ignored, and there must be a non-empty transcript to publish.
  /// </summary>
  public static bool CanRetryPublish(Meeting meeting) =>
    !string.IsNullOrEmpty(meeting.Transcript) && meeting.Recipients.Any(recipient =>
      !recipient.AccessRevoked && recipient.PublishState == PublishState.Error);

  /// <summary>
  /// Inclusive at now: a meeting scheduled exactly for now still counts as upcoming.
  /// </summary>
  public static bool IsUpcoming(Meeting meeting, DateTimeOffset now) =>
    meeting.Status == MeetingStatus.Scheduled && meeting.ScheduledFor >= now;

  public static bool CanEditSchedule(Meeting meeting, DateTimeOffset now) =>
    meeting.JoinMode == MeetingJoinMode.Scheduled && meeting.RecorderJobId is null &&
    IsUpcoming(meeting, now);

  /// <summary>
  /// True for a master admin who cannot manage the meeting and is not an active recipient of it.
  /// The admin then sees the meeting only through that role.
  /// </summary>
  public static bool IsMasterView(Meeting meeting, string role, string? actorId) =>
    role == MasterAdminRole && !Permissions(meeting, actorId).CanManage &&
    !meeting.Recipients.Any(recipient => recipient.UserId == actorId && !recipient.AccessRevoked);

  /// <summary>
  /// Lists the names of active recipients other than the owner, separated by commas. The result is
  /// empty when there are none.
  /// </summary>
  public static string SharedReaderNames(Meeting meeting) =>
    string.Join(", ", meeting.Recipients
      .Where(recipient => !recipient.AccessRevoked && recipient.UserId != meeting.UserId)
      .Select(recipient => recipient.Name));

  /// <summary>
  /// An empty query matches everything. The haystack is lowercased but the query is compared as
  /// given with ordinal rules, so an uppercase query never matches. Only recipients whose access is
  /// not revoked are searched.
  /// </summary>
  public static bool Matches(Meeting meeting, string query) {
    if (query.Length == 0) return true;
    var recipients = meeting.Recipients.Where(recipient => !recipient.AccessRevoked)
      .Select(recipient => recipient.Name + " " + recipient.Email);
    return Lower(string.Join(" ", new[] { meeting.Title, meeting.TelemostUrl }
      .Concat(recipients))).Contains(query, StringComparison.Ordinal);
  }

  /// <summary>
  /// The default branch serves Attention and any other filter value. It also picks up a publish
  /// error on any recipient, revoked ones included.
  /// </summary>
  public static bool Matches(Meeting meeting, MeetingFilter filter, DateTimeOffset now) =>
    filter switch {
      MeetingFilter.Scheduled => IsUpcoming(meeting, now),
      MeetingFilter.Active => ProcessingStatuses.Contains(meeting.Status),
      MeetingFilter.Ready => meeting.Status == MeetingStatus.Published,
      _ => AttentionStatuses.Contains(meeting.Status) ||
           meeting.Recipients.Any(recipient => recipient.PublishState == PublishState.Error)
    };

  /// <summary>
  /// Every whitespace-separated query word must occur somewhere in the name or email, after
  /// lowercasing and mapping ё to е. For example, "ёлкин ив" matches "Иван Елкин". An empty query
  /// matches.
  /// </summary>
  public static bool MatchesPerson(string name, string email, string query) {
    string Normalize(string value) => Lower(value).Replace('ё', 'е');
    var haystack = Normalize(name + " " + email);
    return Words(Normalize(query)).All(word => haystack.Contains(word, StringComparison.Ordinal));
  }

  /// <summary>
  /// Splits on spaces, underscores and hyphens and needs exactly two parts. So "Bot_Neiroklyuch"
  /// and "бот нейроключ" match, while "bot" alone or a three-word name does not.
  /// </summary>
  public static bool IsRecorderBotName(string name) {
    var parts = Lower(name.Trim()).Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length != 2) return false;
    if (parts[0] == "bot") return parts[1] is "neirokluych" or "neiroklyuch";
    return parts[0] == "бот" && parts[1] == "нейроключ";
  }

  /// <summary>
  /// Collects ids in three passes: by display name or mapped speaker name, then any SpeakerMap
  /// entry with a bot name, then participants linked to a collected id. The last pass runs once in
  /// list order, so a participant is added only if its linked id is already in the set when it is
  /// reached.
  /// </summary>
  public static IReadOnlySet<string> RecorderBotIds(Meeting meeting) {
    var bots = meeting.Participants
      .Where(person => IsRecorderBotName(person.DisplayName) ||
                       IsRecorderBotName(meeting.SpeakerMap.Get(person.Id) ?? ""))
      .Select(person => person.Id)
      .ToHashSet(StringComparer.Ordinal);
    foreach (var (participantId, speaker) in meeting.SpeakerMap) {
      if (IsRecorderBotName(speaker)) bots.Add(participantId);
    }
    foreach (var person in meeting.Participants) {
      if (person.LinkedParticipantId is { } linked && bots.Contains(linked)) bots.Add(person.Id);
    }
    return bots;
  }

  /// <summary>
  /// Participants without a matched user are keyed by their trimmed, lowercased name. For example,
  /// "  Анна " becomes "name:анна", so unmatched people with the same name merge into one key.
  /// </summary>
  public static string ParticipantKey(MeetingParticipant participant) =>
    participant.MatchedUserId ?? "name:" + Lower(participant.DisplayName.Trim());

  /// <summary>
  /// Deduplicates by ParticipantKey across all meetings, and the display name seen last wins.
  /// Sorting is by label under the ru-RU culture, case-sensitive, then by key for ties.
  /// </summary>
  public static IReadOnlyList<ParticipantOption> ParticipantOptions(IEnumerable<Meeting> meetings) {
    var options = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var meeting in meetings) {
      var bots = RecorderBotIds(meeting);
      foreach (var person in meeting.Participants.Where(person => !bots.Contains(person.Id)))
        options[ParticipantKey(person)] = person.DisplayName;
    }
    return options.Select(pair => new ParticipantOption(pair.Key, pair.Value))
      .OrderBy(option => option.Label, StringComparer.Create(Russian, false))
      .ThenBy(option => option.Id, StringComparer.Ordinal).ToArray();
  }

  /// <summary>
  /// Uses the same bot exclusion and key as ParticipantOptions, so a key chosen from those options
  /// matches here.
  /// </summary>
  public static bool HasParticipant(Meeting meeting, string key) {
    var bots = RecorderBotIds(meeting);
    return meeting.Participants.Any(person => !bots.Contains(person.Id) &&
                                              ParticipantKey(person) == key);
  }

  public static string ShortName(string name) {
    var words = Words(name);
    // Keeps the first word and the first letter of the second word. For example, "Иван Петров
    // Сидорович" gives "Иван П." and whitespace-only input gives "".
    return words.Length switch { 0 => "", 1 => words[0], _ => words[0] + " " + FirstLetter(words[1]) + "." };
  }

  /// <summary>
  /// Takes the first letter of each of the first two words and uppercases them. For example, "анна
  /// петрова" gives "АП".
  /// </summary>
  public static string Initials(string name) =>
    string.Concat(Words(name).Take(2).Select(FirstLetter)).ToUpper(Russian);

  /// <summary>
  /// Only exactly 1 and exactly 2 to 4 get the first two forms; every other value, including 0, 21,
  /// 22 and negatives, takes the third.
  /// </summary>
  public static string UsersCount(int count) => count switch {
    >= 2 and <= 4 => $"{count} пользователя",
    1 => "1 пользователь",
    _ => $"{count} пользователей"
  };

  public static string Lower(string value) => value.ToLower(Russian);

  private static string[] Words(string value) =>
    value.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);

  /// <summary>
  /// Takes a whole text element, so a letter with combining marks stays intact.
  /// </summary>
  private static string FirstLetter(string word) => StringInfo.GetNextTextElement(word);
}

public static class MeetingFilters {
  /// <summary>
  /// Fixes the order of the filter tabs.
  /// </summary>
  public static IReadOnlyList<MeetingFilter> All { get; } =
    new[] { MeetingFilter.Scheduled, MeetingFilter.Active, MeetingFilter.Ready, MeetingFilter.Attention };

  /// <summary>
  /// The default label belongs to Attention and to any other filter value.
  /// </summary>
  public static string Title(this MeetingFilter filter) => filter switch {
    MeetingFilter.Scheduled => "Предстоящие", MeetingFilter.Active => "В процессе",
    MeetingFilter.Ready => "Готовые", _ => "Требуют внимания"
  };
}

public static class MeetingStatusTexts {
  public static string Title(this MeetingStatus status) => status switch {
    MeetingStatus.Scheduled => "Запланирована", MeetingStatus.Joining => "Подключение",
    MeetingStatus.WaitingForAdmission => "Ожидание допуска",
    MeetingStatus.HumanActionRequired => "Нужно действие", MeetingStatus.RecordingStarted => "Идёт запись",
    MeetingStatus.WaitingForRecordingFile => "Сохраняем запись", MeetingStatus.MediaReady => "Запись готова",
    MeetingStatus.Transcribing => "Транскрибация", MeetingStatus.Published => "Опубликован",
    MeetingStatus.Cancelled => "Отменена", MeetingStatus.Failed => "Ошибка",
    MeetingStatus.RecordingNotPermitted => "Запись запрещена",
    MeetingStatus.SessionExpired => "Сессия истекла", MeetingStatus.HumanActionTimeout => "Таймаут допуска",
    MeetingStatus.Expired => "Истекла", _ => "Статус неизвестен"
  };

  /// <summary>
  /// Overrides three statuses with row wording; every other status falls back to Title.
  /// </summary>
  public static string RowTitle(this MeetingStatus status) => status switch {
    MeetingStatus.Scheduled => "Запланировано", MeetingStatus.RecordingStarted => "Записывается",
    MeetingStatus.Published => "Открыть расшифровку", _ => status.Title()
  };

  /// <summary>
  /// The default Danger tone covers Failed, RecordingNotPermitted, SessionExpired,
  /// HumanActionTimeout and any status not listed.
  /// </summary>
  public static MeetingTone Tone(this MeetingStatus status) => status switch {
    MeetingStatus.Scheduled or MeetingStatus.Cancelled or MeetingStatus.Expired or
      MeetingStatus.Unknown => MeetingTone.Neutral,
    MeetingStatus.Joining or MeetingStatus.WaitingForRecordingFile or MeetingStatus.MediaReady or
      MeetingStatus.Transcribing => MeetingTone.Accent,
    MeetingStatus.WaitingForAdmission or MeetingStatus.HumanActionRequired or
      MeetingStatus.RecordingStarted => MeetingTone.Warning,
    MeetingStatus.Published => MeetingTone.Success,
    _ => MeetingTone.Danger
  };

  /// <summary>
  /// Pairs a tone with a lowercase status phrase. Unlike Tone, Joining and RecordingStarted count
  /// as Success here, and an unlisted status gets Warning.
  /// </summary>
  public static (MeetingTone Tone, string Status) CalendarFeedback(this MeetingStatus status) =>
    status switch {
      MeetingStatus.Scheduled => (MeetingTone.Success, "запись запланирована"),
      MeetingStatus.Joining => (MeetingTone.Success, "бот подключается"),
      MeetingStatus.WaitingForAdmission => (MeetingTone.Warning, "бот ждёт допуска в Телемост"),
      MeetingStatus.HumanActionRequired => (MeetingTone.Warning, "для подключения бота требуется действие"),
      MeetingStatus.RecordingStarted => (MeetingTone.Success, "запись началась"),
      MeetingStatus.WaitingForRecordingFile => (MeetingTone.Success, "запись сохраняется"),
      MeetingStatus.MediaReady => (MeetingTone.Success, "запись готова"),
      MeetingStatus.Transcribing => (MeetingTone.Success, "готовится расшифровка"),
      MeetingStatus.Published => (MeetingTone.Success, "запись опубликована"),
      MeetingStatus.Cancelled => (MeetingTone.Danger, "запись отменена"),
      MeetingStatus.Failed => (MeetingTone.Danger, "запись создана, но не удалось подключить бота к встрече"),
      MeetingStatus.RecordingNotPermitted => (MeetingTone.Danger, "Телемост запретил запись встречи"),
      MeetingStatus.SessionExpired => (MeetingTone.Danger, "сессия записи истекла"),
      MeetingStatus.HumanActionTimeout => (MeetingTone.Danger, "бот не дождался допуска в Телемост"),
      MeetingStatus.Expired => (MeetingTone.Danger, "время для подключения бота истекло"),
      _ => (MeetingTone.Warning, "статус записи неизвестен")
    };

  /// <summary>
  /// Any status other than Pending or Approved reads as rejected.
  /// </summary>
  public static string Title(this AccessRequestStatus status) => status switch {
    AccessRequestStatus.Pending => "Ожидает подтверждения",
    AccessRequestStatus.Approved => "Доступ открыт", _ => "Запрос отклонён"
  };

  public static MeetingTone Tone(this AccessRequestStatus status) => status switch {
    AccessRequestStatus.Pending => MeetingTone.Warning,
    AccessRequestStatus.Approved => MeetingTone.Success, _ => MeetingTone.Danger
  };

  /// <summary>
  /// Published returns null, so no label is shown for it; any unlisted state reads as skipped.
  /// </summary>
  public static string? Title(this PublishState state) => state switch {
    PublishState.Published => null, PublishState.Pending => "Ожидает публикации",
    PublishState.Error => "Ошибка публикации", _ => "Публикация пропущена"
  };
}
