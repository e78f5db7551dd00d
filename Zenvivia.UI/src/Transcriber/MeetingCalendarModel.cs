/*
 * Holds the state of a meeting-calendar screen and runs its service calls. It loads connections,
 * then the calendars of the chosen connection, then one week of events, and lets the user tick
 * events to record, add or create a meeting link, and create a new calendar event. Each load feeds
 * the next: choosing a connection resets calendar and events, choosing a calendar loads events,
 * and a saved preference in restore drives the first automatic choice. State changes reach the
 * owner through Touch, either via Set or by direct call after several fields are written. Stale
 * async results are dropped by comparing a captured integration id or eventsToken and by checking
 * owner.IsDisposed.
 */
using System.Runtime.CompilerServices;
using Zenvivia.Core.Transcriber;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// Viewmodel календаря встреч.
/// </summary>
public sealed class MeetingCalendarModel
{
  /// <summary>
  /// Разделитель частей ключа (U+001F): служебный символ, не
  /// встречающийся в идентификаторах.
  /// </summary>
  private const char KeySeparator = '\u001F';

  /// <summary>
  /// Passed as the second argument to CalendarRules.ErrorMessage on every connection, calendar,
  /// event and link failure path.
  /// </summary>
  private const string ServiceFailure =
    "Не удалось обратиться к календарю. Проверьте подключение и повторите запрос.";

  private readonly TranscriberModel owner;
  /// <summary>
  /// Ids of events ticked for recording. Cleared by ClearSelection when the connection, calendar or
  /// week changes, and pruned after each event load.
  /// </summary>
  private readonly HashSet<string> selected =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Keys built by EventKey for events whose record call returned a result. Because actor,
  /// integration and calendar are part of the key, the same event id in another calendar is not
  /// treated as handled. Entries are only ever added.
  /// </summary>
  private readonly HashSet<string> handled =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Keyed by EventStorageKey. Holds the draft already sent to CreateEventAsync that has not yet
  /// succeeded, so a retry resends the identical draft with the same request id.
  /// </summary>
  private readonly Dictionary<string, CalendarEventDraft> pendingEvents =
    new(StringComparer.Ordinal);
  private ValueArray<CalendarConnection> connections = [];
  private LoadPhase connectionsPhase = LoadPhase.Idle;
  private string? integrationId;
  private ValueArray<CalendarOption> calendars = [];
  private LoadPhase calendarsPhase = LoadPhase.Idle;
  private string? calendarId;
  private DateTimeOffset firstDay;
  private ValueArray<CalendarEvent> events = [];
  private LoadPhase eventsPhase = LoadPhase.Idle;
  /// <summary>
  /// Bumped at the start of every LoadEventsAsync and on connection change. An event load whose
  /// captured value no longer matches discards its result.
  /// </summary>
  private int eventsToken;
  /// <summary>
  /// May name an event that is not in events. In that case InspectedEvent is null.
  /// </summary>
  private string? activeEventId;
  private ValueArray<string> feedback = [];
  private bool isRecording;
  private string linkUrl = "";
  private bool isLinkBusy;
  private string? linkError;
  private string? linkRecovery;
  private bool isCreating;
  /// <summary>
  /// Set when the calendar from the restored preference is missing from the loaded list. Cleared
  /// when the user picks a connection or calendar.
  /// </summary>
  private bool savedCalendarUnavailable;
  private CalendarEventForm eventForm;
  private string? eventError;
  private string? eventRecovery;
  private bool isDiscardRequested;
  /// <summary>
  /// Preference loaded once in the constructor. It is set to null once it has been applied or the
  /// user picks a connection or calendar, so it drives at most one automatic selection.
  /// </summary>
  private CalendarPreference? restore;

  internal MeetingCalendarModel(TranscriberModel owner)
  {
    this.owner = owner;
    // Starts on the first day of the current week in the owner's calendar zone.
    firstDay = CalendarRules.StartOfWeek(Now, Zone);
    eventForm = new CalendarEventForm(Now, false);
    // Without an actor there is nothing to restore.
    restore = owner.ActorId is { } actor
      ? owner.Environment.Preferences.Load(actor)
      : null;
  }

  /// <summary>
  /// Assigns and notifies the owner only when the default equality comparer reports a change.
  /// Fields written directly elsewhere depend on a later explicit owner.Touch call.
  /// </summary>
  private void Set<T>(ref T field, T value)
  {
    if (EqualityComparer<T>.Default.Equals(field, value))
      return;
    field = value;
    owner.Touch();
  }

  private IMeetingCalendarService Service => owner.Services.Calendar;
  private CancellationToken Lifetime => owner.Lifetime;
  private DateTimeOffset Now => owner.Environment.Now();
  private MeetingCalendar Zone => owner.Environment.Calendar;
  /// <summary>
  /// Read from the environment clock on every access, not cached.
  /// </summary>
  public DateTimeOffset Today => Now;
  public MeetingDateFormat Format => owner.Environment.Format;
  public ValueArray<CalendarConnection> Connections => connections;
  public LoadPhase ConnectionsPhase => connectionsPhase;
  public string? IntegrationId => integrationId;
  public ValueArray<CalendarOption> Calendars => calendars;
  public LoadPhase CalendarsPhase => calendarsPhase;
  public string? CalendarId => calendarId;
  public DateTimeOffset FirstDay => firstDay;
  public ValueArray<CalendarEvent> Events => events;
  public LoadPhase EventsPhase => eventsPhase;
  public IReadOnlySet<string> Selected => selected;
  public string? ActiveEventId => activeEventId;
  public ValueArray<string> Feedback => feedback;
  public bool IsRecording => isRecording;
  public bool IsLinkBusy => isLinkBusy;
  public bool IsCreating => isCreating;
  public bool SavedCalendarUnavailable => savedCalendarUnavailable;

  public string LinkUrl
  {
    get => linkUrl;
    set => Set(ref linkUrl, value);
  }

  public string? LinkError => linkError;
  public string? LinkRecovery => linkRecovery;
  public CalendarEventForm EventForm
  {
    get => eventForm;
    set => Set(ref eventForm, value);
  }

  public string? EventError => eventError;
  public string? EventRecovery => eventRecovery;

  public bool IsDiscardRequested
  {
    get => isDiscardRequested;
    set => Set(ref isDiscardRequested, value);
  }

  /// <summary>
  /// Любая сетевая работа календаря (запись встреч, ссылки, создание
  /// события).
  /// </summary>
  public bool IsBusy => isRecording || isCreating || isLinkBusy;

  /// <summary>
  /// Loads connections only when they have never been loaded (phase Idle). Later activations keep
  /// the existing data; RefreshAsync reloads.
  /// </summary>
  public async Task ActivateAsync()
  {
    if (connectionsPhase.IsIdle)
      await LoadConnectionsAsync();
  }

  public async Task LoadConnectionsAsync()
  {
    // The previous connection list stays visible while the phase shows Loading.
    Set(ref connectionsPhase, LoadPhase.Loading);
    try
    {
      var result = await Service.ConnectionsAsync(Lifetime);
      // If the owner was disposed during the await, nothing is written.
      if (owner.IsDisposed)
        return;
      Set(ref connections, result.ToValueArray());
      Set(ref connectionsPhase, LoadPhase.Loaded);
    }
    catch (OperationCanceledException)
    {
      // Cancellation through Lifetime returns without touching state, so the phase stays Loading.
      return;
    }
    catch (Exception error)
    {
      Set(ref connectionsPhase,
          LoadPhase.Failed(CalendarRules.ErrorMessage(error, ServiceFailure)));
      return;
    }
    // With nothing chosen yet, restore the saved connection when it is still listed and usable,
    // then chain the calendar load. Otherwise, if the current connection is no longer usable, drop
    // the connection, calendar and events.
    if (integrationId is null
        && restore is { } saved
        && connections.Any(connection => connection.Id == saved.IntegrationId
          && connection.IsUsable))
    {
      Set(ref integrationId, saved.IntegrationId);
      await LoadCalendarsAsync();
    }
    else if (integrationId is not null
        && !UsableConnections.Any(connection => connection.Id == integrationId))
    {
      Set(ref integrationId, null);
      Set(ref calendarId, null);
      Set(ref events, []);
    }
  }

  /// <summary>Подключения, подходящие для выбора.</summary>
  public IReadOnlyList<CalendarConnection> UsableConnections
    => connections.Where(connection => connection.IsUsable).ToArray();

  /// <summary>Подключения, требующие внимания (просрочены, с ошибкой).</summary>
  public IReadOnlyList<CalendarConnection> TroubledConnections
    => connections.Where(connection => !connection.IsUsable).ToArray();

  public async Task SelectIntegrationAsync(string id)
  {
    // Ignored while busy or when the same connection is picked again.
    if (IsBusy || id == integrationId)
      return;
    restore = null;
    savedCalendarUnavailable = false;
    // Fields are written without Set; the Touch inside ClearSelection notifies once for all of
    // them.
    integrationId = id;
    calendarId = null;
    calendars = [];
    events = [];
    eventsPhase = LoadPhase.Idle;
    // Makes any in-flight event load for the previous calendar discard its result.
    eventsToken++;
    ClearSelection();
    await LoadCalendarsAsync();
  }

  public async Task LoadCalendarsAsync()
  {
    // No-op until a connection is chosen.
    if (integrationId is not { } integration)
      return;
    Set(ref calendarsPhase, LoadPhase.Loading);
    try
    {
      var result = await Service.CalendarsAsync(integration, Lifetime);
      // Compares with the id captured before the await. Example: a load for "A" is running and the
      // user switches to "B"; when A's result arrives, "A" != "B" and it is dropped.
      if (integration != integrationId || owner.IsDisposed)
        return;
      Set(ref calendars, result.ToValueArray());
      Set(ref calendarsPhase, LoadPhase.Loaded);
    }
    catch (OperationCanceledException)
    {
      return;
    }
    catch (Exception error)
    {
      // A failure for a connection the user has already left is ignored.
      if (integration != integrationId)
        return;
      Set(ref calendarsPhase,
          LoadPhase.Failed(CalendarRules.ErrorMessage(error, ServiceFailure)));
      return;
    }
    // Continues only while the preference is pending and belongs to this connection. restore is
    // cleared before the calendar check, so it applies once.
    if (restore is not { } saved || saved.IntegrationId != integration)
      return;
    restore = null;
    // Selects the saved calendar and loads its events if it is listed; otherwise flags it for
    // ConnectionNotes.
    if (calendars.Any(calendar => calendar.Id == saved.CalendarId))
    {
      Set(ref calendarId, saved.CalendarId);
      await LoadEventsAsync();
    }
    else
    {
      Set(ref savedCalendarUnavailable, true);
    }
  }

  public async Task SelectCalendarAsync(string id)
  {
    // Ignored while busy, without a connection, or when the same calendar is picked again.
    if (IsBusy || integrationId is not { } integration
        || id == calendarId)
      return;
    restore = null;
    savedCalendarUnavailable = false;
    calendarId = id;
    // Persists the (connection, calendar) pair per actor, so the next constructed model restores
    // it.
    if (owner.ActorId is { } actor)
      owner.Environment.Preferences.Save(
          new CalendarPreference(integration, id), actor);
    ClearSelection();
    await LoadEventsAsync();
  }

  /// <summary>
  /// Runs connections, then calendars, then events in order. Each later step reads the field after
  /// the previous await, so a connection load that clears the integration skips the rest.
  /// </summary>
  public async Task RefreshAsync()
  {
    if (IsBusy)
      return;
    await LoadConnectionsAsync();
    if (integrationId is not null)
      await LoadCalendarsAsync();
    if (calendarId is not null)
      await LoadEventsAsync();
  }

  /// <summary>Последний день недели.</summary>
  public DateTimeOffset LastDay => Zone.AddDays(firstDay, 6);

  /// <summary>
  /// Seven consecutive days starting at firstDay, stepped through Zone.AddDays.
  /// </summary>
  public IReadOnlyList<DateTimeOffset> Days
    => Enumerable.Range(0, 7)
      .Select(day => Zone.AddDays(firstDay, day)).ToArray();

  /// <summary>
  /// The year is printed on the start date only when the week spans two years. Example: a week from
  /// 29 December to 4 January prints both dates with years.
  /// </summary>
  public string WeekTitle
    => (Zone.Wall(firstDay).Year == Zone.Wall(LastDay).Year
          ? Format.DayMonth(firstDay)
          : Format.DayMonthYear(firstDay))
      + $" — {Format.DayMonthYear(LastDay)}";

  /// <summary>
  /// Negative values move backwards. For example, -1 moves firstDay back 7 days. firstDay is
  /// written directly; the Touch inside ClearSelection notifies.
  /// </summary>
  public async Task MoveWeekAsync(int weeks)
  {
    if (IsBusy)
      return;
    firstDay = Zone.AddDays(firstDay, 7 * weeks);
    ClearSelection();
    await LoadEventsAsync();
  }

  public async Task LoadEventsAsync()
  {
    if (integrationId is not { } integration || calendarId is not { } calendar)
      return;
    // Each call takes a new token before awaiting. Example: calls get tokens 5 and 6; if call 5
    // finishes last, 5 != 6 and its result is discarded.
    eventsToken++;
    var token = eventsToken;
    Set(ref eventsPhase, LoadPhase.Loading);
    try
    {
      // Requests the week from firstDay up to the first day of the following week.
      var result = await Service.EventsAsync(integration, calendar,
          firstDay, Zone.AddDays(firstDay, 7), Lifetime);
      if (token != eventsToken || owner.IsDisposed)
        return;
      events = result.ToValueArray();
      eventsPhase = LoadPhase.Loaded;
      // Keeps only ticked ids that exist in the new list and are currently available. Fields are
      // written directly and followed by a single Touch.
      selected.RemoveWhere(id => !events.Any(
          item => item.Id == id && IsAvailable(item)));
      owner.Touch();
    }
    catch (OperationCanceledException)
    {
      return;
    }
    catch (Exception error)
    {
      if (token != eventsToken)
        return;
      // The event list is emptied before the phase change, so the Set notification covers both.
      events = [];
      Set(ref eventsPhase,
          LoadPhase.Failed(CalendarRules.ErrorMessage(error, ServiceFailure)));
    }
  }

  public IReadOnlyList<CalendarSegment> Segments
    => CalendarLayout.Segments(events, firstDay, Zone);

  /// <summary>
  /// Evaluated against the current time on each call, so availability can change without a reload.
  /// </summary>
  public string? AvailabilityReason(CalendarEvent item)
    => CalendarRules.AvailabilityReason(item, Now);

  public bool IsAvailable(CalendarEvent item)
    => AvailabilityReason(item) is null;

  public bool IsHandled(string eventId)
    => handled.Contains(EventKey(eventId));

  /// <summary>
  /// Missing parts become empty strings. Example: actor "a", connection "i", calendar "c", event
  /// "e" become "a", "i", "c", "e" joined by U+001F.
  /// </summary>
  private string EventKey(string eventId)
    => string.Join(KeySeparator,
        owner.ActorId ?? "", integrationId ?? "",
        calendarId ?? "", eventId);

  /// <summary>
  /// The handled state takes precedence over availability.
  /// </summary>
  public string Status(CalendarEvent item)
    => IsHandled(item.Id) ? "Заявка обработана"
      : IsAvailable(item) ? "Ссылка есть"
      : "Недоступна для записи";

  /// <summary>
  /// Follows the order of events, not the order of ticking. Ticked ids that are absent from events
  /// are skipped.
  /// </summary>
  public IReadOnlyList<string> AvailableSelected
    => events.Where(item => selected.Contains(item.Id)
        && IsAvailable(item) && !IsHandled(item.Id))
      .Select(item => item.Id).ToArray();

  /// <summary>Событие, открытое для просмотра.</summary>
  public CalendarEvent? ActiveEvent
    => InspectedEvent
      ?? events.FirstOrDefault(IsAvailable)
      ?? events.FirstOrDefault();

  /// <summary>Последняя открытая карточка события.</summary>
  private CalendarEvent? InspectedEvent
    => events.FirstOrDefault(item => item.Id == activeEventId);

  /// <summary>Открытое событие, если его действительно можно записать.</summary>
  private CalendarEvent? SingleRecordEvent
  {
    get
    {
      // Uses only the explicitly inspected card, never the fallback that ActiveEvent applies.
      if (InspectedEvent is not { } item || !IsAvailable(item)
          || IsHandled(item.Id))
        return null;
      return item;
    }
  }

  /// <summary>
  /// Идентификаторы для записи: выбранные галочками встречи либо
  /// открытое событие.
  /// </summary>
  public IReadOnlyList<string> RecordIds
  {
    get
    {
      // Ticked events take priority; the inspected card is used only when none qualify.
      var marked = AvailableSelected;
      if (marked.Count > 0)
        return marked;
      if (SingleRecordEvent is { } item)
        return [item.Id];
      return [];
    }
  }

  public string RecordTitle
  {
    get
    {
      // Mirrors the choice made in RecordIds so the button label matches what will be recorded.
      var marked = AvailableSelected;
      if (marked.Count > 0)
        return $"Записать выбранные встречи ({marked.Count})";
      if (SingleRecordEvent is { } item)
        return $"Записать «{item.Title}»";
      return "Записать встречу";
    }
  }

  /// <summary>Открывает карточку события, не меняя выбор записи.</summary>
  public void Inspect(string eventId)
  {
    if (IsBusy)
      return;
    // Link input and errors are reset only when switching to a different card.
    if (activeEventId != eventId)
    {
      linkUrl = "";
      linkError = null;
      linkRecovery = null;
    }
    activeEventId = eventId;
    owner.Touch();
  }

  public void SetSelected(string eventId, bool isOn)
  {
    if (IsBusy)
      return;
    if (isOn)
      selected.Add(eventId);
    else
    {
      // Counted before the removal. When exactly one available, unhandled event is selected at
      // this point, the inspected card is also closed.
      if (AvailableSelected.Count == 1)
        activeEventId = null;
      selected.Remove(eventId);
    }
    owner.Touch();
  }

  /// <summary>
  /// Resets the selection, the card, the feedback and the link input, then notifies once.
  /// </summary>
  private void ClearSelection()
  {
    selected.Clear();
    activeEventId = null;
    feedback = [];
    linkUrl = "";
    linkError = null;
    linkRecovery = null;
    owner.Touch();
  }

  public async Task RecordAsync()
  {
    // Snapshot taken once; the loop works on these ids even if the selection changes meanwhile.
    var ids = RecordIds;
    if (IsBusy || ids.Count == 0 || integrationId is not { } integration
        || calendarId is not { } calendar)
      return;
    Set(ref isRecording, true);
    var notes = new List<string>();
    var failed = new List<string>();
    var completed = new List<string>();
    var pending = 0;
    var rejected = 0;
    var needsAttention = 0;
    try
    {
      // Processes events one at a time. An event that has gone or become unavailable is noted as
      // failed without a service call.
      foreach (var id in ids)
      {
        var item = events.FirstOrDefault(known => known.Id == id);
        var title = string.IsNullOrEmpty(item?.Title) ? "Встреча" : item.Title;
        // Already handled events are skipped silently, with no note.
        if (IsHandled(id))
          continue;
        if (item is null || !IsAvailable(item))
        {
          notes.Add($"«{title}»: событие больше недоступно для записи");
          failed.Add(id);
          continue;
        }
        try
        {
          var result = await Service.RecordAsync(integration, calendar, id,
              Lifetime);
          switch (result)
          {
            // An access request counts as completed even when it is pending or rejected. Any
            // status other than those two is reported as granted.
            case MeetingCreateResult.AccessRequest request:
              var receipt = request.Receipt;
              string outcome;
              switch (receipt.Status)
              {
                case AccessRequestStatus.Pending:
                  pending++;
                  var organizer = receipt.OrganizerName;
                  outcome = "ожидает создателя записи"
                      + (organizer is null ? "" : $": {organizer}");
                  break;
                case AccessRequestStatus.Rejected:
                  rejected++;
                  outcome = "отклонён";
                  break;
                default:
                  outcome = "доступ разрешён";
                  break;
              }
              notes.Add($"«{title}»: запрос доступа: {outcome}");
              break;
            // A Danger tone counts as a failure, yet the event is still added to completed and so
            // becomes handled.
            case MeetingCreateResult.Created created:
              var meeting = created.Meeting;
              var (tone, message) = MeetingStatusTexts.CalendarFeedback(
                  meeting.Status);
              if (tone is MeetingTone.Danger)
                failed.Add(id);
              if (tone is MeetingTone.Warning)
                needsAttention++;
              notes.Add($"«{title}»: {message}");
              break;
          }
          completed.Add(id);
        }
        catch (OperationCanceledException)
        {
          // Leaves the loop on cancellation. finally still clears isRecording, but no results are
          // applied.
          return;
        }
        catch (Exception error)
        {
          failed.Add(id);
          notes.Add($"«{title}»: {CalendarRules.RecordingError(error)}");
        }
      }
    }
    finally
    {
      Set(ref isRecording, false);
    }
    if (owner.IsDisposed)
      return;
    // Worked example: ids [a, b, c] are all ticked; a succeeds, b throws, c is unavailable.
    // handled gains a, retry is [b, c], and the selection becomes {b, c}.
    handled.UnionWith(completed.Select(EventKey));
    var retry = failed.Where(id => !completed.Contains(id)
        && selected.Contains(id)).ToList();
    selected.ExceptWith(ids);
    selected.UnionWith(retry);
    feedback = notes.ToValueArray();

    owner.Touch();
    // Owner lists are refreshed before the summary toast is shown.
    await owner.RefreshMeetingsAsync();
    await owner.RefreshAccessRequestsAsync();
    // Toast priority: failures or rejections, then pending requests, then required actions, then
    // success.
    if (failed.Count > 0 || rejected > 0)
      owner.Show("Не все встречи удалось поставить на запись. "
          + "Подробности под календарём.", MeetingTone.Danger);
    else if (pending > 0)
      owner.Show("Запросы доступа ожидают создателя записи. "
          + "Подробности под календарём.", MeetingTone.Warning);
    else if (needsAttention > 0)
      owner.Show("Для записи требуется действие. "
          + "Подробности под календарём.", MeetingTone.Warning);
    else
      owner.Show("Выбранные встречи обработаны", MeetingTone.Success);
  }

  private CalendarConnection? CurrentConnection
    => connections.FirstOrDefault(
        connection => connection.Id == integrationId);

  public bool IsGoogleCalendar
    => CurrentConnection is { } connection
       && CalendarConnectionKinds.IsGoogle(connection.Kind);

  /// <summary>Подключения Яндекса — источники ссылок Телемоста.</summary>
  private IReadOnlyList<CalendarConnection> TelemostConnections
    => UsableConnections.Where(
        connection => CalendarConnectionKinds.IsYandex(connection.Kind))
      .ToArray();

  /// <summary>
  /// For a connection that IsGoogle accepts, the first usable connection that IsYandex accepts is
  /// used. Otherwise only the current connection itself qualifies, and only if IsYandex accepts it.
  /// </summary>
  public CalendarConnection? TelemostConnection
    => IsGoogleCalendar
      ? TelemostConnections.FirstOrDefault()
      : TelemostConnections.FirstOrDefault(
          connection => connection.Id == integrationId);

  public IReadOnlyList<string> ConnectionNotes
  {
    get
    {
      // Each troubled connection contributes one line, with a generic text when it has no Problem.
      var notes = TroubledConnections
        .Select(connection => connection.Name + ": "
            + (connection.Problem ?? "требуется проверка")).ToList();
      if (connectionsPhase.IsLoaded && connections.Count == 0)
        notes.Add("Подключите Google Workspace или Яндекс 360 в разделе «Интеграции».");
      if (IsGoogleCalendar && TelemostConnection is null)
        notes.Add("Чтобы создать ссылку Телемоста автоматически, подключите "
            + "и включите Яндекс 360 в разделе «Интеграции». "
            + "Ссылку также можно вставить вручную.");
      if (IsGoogleCalendar && TelemostConnection is { } telemost
          && TelemostConnections.Count > 1)
        notes.Add($"Ссылки Телемоста создаются через подключение «{telemost.Name}».");
      // A loaded but empty calendar list takes precedence over the unavailable-saved-calendar
      // note.
      if (calendarsPhase.IsLoaded && calendars.Count == 0 && integrationId is not null)
        notes.Add("В подключении нет доступных календарей.");
      else if (savedCalendarUnavailable)
        notes.Add("Последний выбранный календарь недоступен. Выберите календарь из списка.");
      return notes;
    }
  }

  /// <summary>Можно ли добавить ссылку в событие.</summary>
  public static bool CanAddLink(CalendarEvent? item)
    => item is { CanEdit: true, TelemostUrl: null, TelemostLinkCount: 0 };

  public async Task AddLinkAsync()
  {
    // Acts on ActiveEvent, which may be the fallback event rather than an inspected card.
    // Whitespace-only input is ignored.
    if (IsBusy || linkUrl.Trim().Length == 0
        || ActiveEvent is not { } item
        || integrationId is not { } integration
        || calendarId is not { } calendar)
      return;
    await ChangeLinkAsync(() => Service.AddLinkAsync(integration, calendar,
        item.Id, linkUrl.Trim(), Lifetime));
  }

  public async Task CreateLinkAsync()
  {
    // Requires a Telemost connection to create the link through.
    if (IsBusy || ActiveEvent is not { } item
        || integrationId is not { } integration
        || calendarId is not { } calendar
        || TelemostConnection?.Id is not { } telemost)
      return;
    await ChangeLinkAsync(() => Service.CreateLinkAsync(integration, calendar,
        item.Id, telemost, Lifetime));
  }

  private async Task ChangeLinkAsync(
      Func<Task<CalendarEvent>> work)
  {
    // Earlier link errors are cleared before the call, so only the latest outcome shows.
    linkError = null;
    linkRecovery = null;
    Set(ref isLinkBusy, true);
    try
    {
      var updated = await work();
      if (owner.IsDisposed)
        return;
      // Replaces the updated event in place so the card reflects it before the reload completes.
      events = events.Select(
          item => item.Id == updated.Id ? updated : item).ToValueArray();
      linkUrl = "";
      // The busy flag is released before reloading, so the UI is not blocked during the refresh.
      Set(ref isLinkBusy, false);
      await LoadEventsAsync();
    }
    catch (OperationCanceledException)
    {
      Set(ref isLinkBusy, false);
    }
    catch (Exception error)
    {
      linkError = CalendarRules.ErrorMessage(error, ServiceFailure);
      linkRecovery = CalendarRules.RecoveryLink(error);
      // Written directly, then one Touch notifies for all three fields.
      isLinkBusy = false;
      owner.Touch();
    }
  }

  /// <summary>Ключ черновика события для выбранного календаря.</summary>
  private string? EventStorageKey
    => integrationId is null || calendarId is null
      ? null
      : $"{integrationId}{KeySeparator}{calendarId}";

  /// <summary>Есть неотправленная заявка с зафиксированными параметрами.</summary>
  public bool IsEventLocked
    => EventStorageKey is { } key && pendingEvents.ContainsKey(key);

  public bool CanCreateEvents => calendarId is not null && IsGoogleCalendar;

  public void OpenEventForm()
  {
    // Only for calendars whose connection IsGoogle accepts, when not busy and a calendar is
    // chosen.
    if (!CanCreateEvents || IsBusy || EventStorageKey is not { } key)
      return;
    // A pending draft reopens with its fields and the last error kept. Otherwise a fresh form
    // starts, given whether a Telemost connection exists.
    if (pendingEvents.TryGetValue(key, out var draft))
      eventForm = new CalendarEventForm(draft);
    else
    {
      eventForm = new CalendarEventForm(Now, TelemostConnection is not null);
      eventError = null;
      eventRecovery = null;
    }
    isDiscardRequested = false;
    owner.Sheet = new TranscriberSheet.CalendarEvent();
    owner.Touch();
  }

  /// <summary>
  /// A locked draft skips validation because it is resent unchanged.
  /// </summary>
  public bool CanSubmitEvent
    => owner.ActorId is not null && !isCreating
      && (IsEventLocked || eventForm.IsValid(Now, TelemostConnection?.Id));

  public string EventSubmitTitle
    => IsEventLocked
      ? "Повторить создание с теми же параметрами"
      : "Создать встречу в календаре";

  /// <summary>Отправляет черновик события в календарь.</summary>
  public async Task SubmitEventAsync()
  {
    if (!CanSubmitEvent || integrationId is not { } integration
        || calendarId is not { } calendar
        || EventStorageKey is not { } key)
      return;
    if (!pendingEvents.TryGetValue(key, out var draft))
    {
      // The draft gets a new request id from the environment and is stored before the call, so a
      // failed attempt can be retried identically. A null draft sends nothing.
      if (eventForm.Draft(owner.Environment.MakeRequestId(),
          calendar, TelemostConnection?.Id) is not { } next)
        return;
      draft = next;
      pendingEvents[key] = draft;
    }
    isDiscardRequested = false;
    eventError = null;
    Set(ref isCreating, true);
    try
    {
      var created = await Service.CreateEventAsync(integration, draft,
          Lifetime);
      if (owner.IsDisposed)
        return;
      // On success the draft is removed, the sheet closes, and the view jumps to the week of the
      // created event.
      pendingEvents.Remove(key);
      eventRecovery = null;
      owner.Sheet = null;
      selected.Clear();
      // Falls back to the current time when the created event has no start.
      firstDay = CalendarRules.StartOfWeek(created.Start ?? Now, Zone);
      activeEventId = created.Id;
      feedback = new[]
      {
        IsAvailable(created)
          ? $"«{created.Title}»: встреча создана в календаре "
              + "и доступна для записи."
          : $"«{created.Title}»: событие найдено в календаре. "
              + AvailabilityReason(created),
      }.ToValueArray();
      owner.Touch();
      await LoadEventsAsync();
    }
    catch (OperationCanceledException)
    {
      return;
    }
    catch (Exception error)
    {
      eventRecovery = CalendarRules.RecoveryLink(error);
      // When the error allows a clean restart, the draft is dropped so the next submit builds a
      // new one. Otherwise it stays and the message says so.
      if (CalendarRules.IsSafeToRestart(error))
        pendingEvents.Remove(key);
      eventError = CalendarRules.ErrorMessage(error, ServiceFailure)
          + (pendingEvents.ContainsKey(key)
              ? " Параметры заявки сохранены, чтобы избежать дубликата."
              : "");
      owner.Touch();
    }
    finally
    {
      // Runs on every exit, including cancellation and disposal.
      Set(ref isCreating, false);
    }
  }

  /// <summary>Отбрасывает сохранённую заявку и начинает новый черновик.</summary>
  public void DiscardPendingEvent()
  {
    // Refused while a creation is running.
    if (EventStorageKey is not { } key || isCreating)
      return;
    pendingEvents.Remove(key);
    // A recovery link replaces the form URL and switches off automatic link creation.
    if (eventRecovery is not null)
      eventForm = eventForm with { Url = eventRecovery, IsAutomatic = false };
    isDiscardRequested = false;
    eventError = null;
    owner.Touch();
  }

  /// <summary>
  /// Заполняет состояние готовыми данными без обращения к службе.
  /// </summary>
  internal void Seed(
      IEnumerable<CalendarConnection> connections,
      string? integrationId = null,
      IEnumerable<CalendarOption>? calendars = null,
      string? calendarId = null,
      IEnumerable<CalendarEvent>? events = null,
      IEnumerable<string>? selected = null,
      string? activeEventId = null,
      IEnumerable<string>? feedback = null)
  {
    // Fills state without service calls. Phases become Loaded only where data is supplied, and
    // restore and handled are left as they are.
    this.connections = connections.ToValueArray();
    connectionsPhase = LoadPhase.Loaded;
    this.integrationId = integrationId;
    this.calendars = (calendars ?? []).ToValueArray();
    calendarsPhase = integrationId is null
      ? LoadPhase.Idle : LoadPhase.Loaded;
    this.calendarId = calendarId;
    this.events = (events ?? []).ToValueArray();
    eventsPhase = calendarId is null ? LoadPhase.Idle : LoadPhase.Loaded;
    this.selected.Clear();
    this.selected.UnionWith(selected ?? []);
    this.activeEventId = activeEventId;
    this.feedback = (feedback ?? []).ToValueArray();
    eventForm = new CalendarEventForm(Now,
        TelemostConnection is not null);
    owner.Touch();
  }
}
