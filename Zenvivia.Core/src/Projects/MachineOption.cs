using System.Linq;

namespace Zenvivia.Core.Projects;

/// Строка «Выполняется на» и пара «машина/устройство»: одно правило для окна
/// запуска, окна старта проекта, мобильного запуска — нельзя иметь три
/// независимых сборки одинаковых записей.
public sealed record MachineOption(
    Runner Runner,
    Workspace? Workspace,
    string? DisabledReason,
    bool ShowsWorkspaceName
) {
  public bool IsThisComputer { get; init; }
  public bool NeedsFolder { get; init; }

  /// <summary>
  /// Workspace rows and bare runner rows get different prefixes, so several rows for one runner
  /// still have distinct ids.
  /// </summary>
  public string Id => Workspace is not null ? $"workspace:{Workspace.Id}" : $"runner:{Runner.Id}";
  public bool IsComputer => Runner.Kind == "device";

  /// Главная строка — имя машины, вторая — подпись. У компьютера подпись
  /// говорит, этот ли он; у прочих машин это часть имени после \u00B7, а без
  /// неё у общего раннера — «Общий раннер».
  public (string Title, string Tag) Title
  {
    get
    {
      if (IsComputer)
        return (Runner.Name, IsThisComputer ? "Этот компьютер" : "Компьютер");
      // For "Build · eu-1" this gives title "Build" and tag "eu-1"; a name starting with the
      // separator keeps the full name as title.
      var parts = Runner.Name.Split(" · ");
      var lead = parts[0].Trim();
      var tag = string.Join(" · ", parts.Skip(1)).Trim();
      return (lead.Length == 0 ? Runner.Name : lead, tag.Length == 0 ? (Runner.IsShared ? "Общий раннер" : "") : tag);
    }
  }

  /// Подсказка под строкой: причина недоступности, а если её нет — состояние
  /// папки и среды проекта.
  public string Hint =>
      DisabledReason
      ?? (NeedsFolder
              ? "Работа пойдёт в папке на этом компьютере — выберете её при старте"
              : IsThisComputer
                  ? "Папка на этом компьютере выбрана"
                  : Workspace is not null
                      ? "Среда проекта готова"
                      : "Среда проекта создастся при выборе");

  /// Все машины и устройства проекта, самые свежие первыми: по строке на
  /// каждую среду проекта на машине, а без среды — одна строка.
  public static IReadOnlyList<MachineOption> Build(
      IReadOnlyList<Runner> runners,
      IReadOnlyList<WorkspaceSummary> workspaces,
      string projectId,
      CodeCapabilities capabilities,
      string? deviceRunnerId = null,
      Func<string, bool>? hasFolder = null)
  {
    // Freshness is the later of LastSeenAt and UpdatedAt; with no LastSeenAt it is UpdatedAt.
    DateTimeOffset Freshness(Runner runner) => runner.LastSeenAt is { } last && last > runner.UpdatedAt ? last : runner.UpdatedAt;

    var result = new List<MachineOption>();
    // Equal freshness is ordered by ordinal id, so the list order does not change between calls.
    foreach (var runner in
             runners
                 .OrderByDescending(Freshness)
                 .ThenBy(runner => runner.Id, StringComparer.Ordinal))
    {
      var workspacesHere = MachineRules.Workspaces(workspaces, projectId, runner.Id);
      var isComputer = runner.Kind == "device";
      var isThisComputer = isComputer && runner.Id == deviceRunnerId;
      // The runner's own unavailability reason wins; lack of free slots only blocks a machine with
      // no workspace for this project.
      var disabled = MachineRules.UnavailableReason(runner, capabilities)
                     ?? (workspacesHere.Count == 0 && runner.SlotsFree is 0 ? "Нет свободных мест" : null);
      if (workspacesHere.Count == 0)
      {
        // Нет готовой среды: запуск, станция или выполнение дождутся появления
        // рабочей среды, поэтому строка выбирается заранее.
        if (disabled is null && isComputer && !isThisComputer)
          disabled = "Папку для проекта выбирают в Нейроключе на том компьютере";
        result.Add(new MachineOption(runner, null, disabled, false) { IsThisComputer = isThisComputer, NeedsFolder = isThisComputer });
        continue;
      }

      // The workspace name is shown only when the machine holds more than one workspace of the
      // project; without hasFolder, this computer always needs a folder.
      foreach (var summary in workspacesHere)
        result.Add(new MachineOption(runner, summary.Workspace, disabled, workspacesHere.Count > 1)
        {
          IsThisComputer = isThisComputer,
          NeedsFolder = isThisComputer && !(hasFolder?.Invoke(summary.Workspace.Id) ?? false),
        });
    }
    return result;
  }
}
