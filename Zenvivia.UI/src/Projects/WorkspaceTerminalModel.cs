/*
 * Keeps the terminal window state for one workspace: the command, directory and timeout inputs, a
 * history of TerminalEntry records capped in size, and the scripts read from package.json.
 * RunAsync adds a pending entry first and clears the input. It then awaits ExecAsync and replaces
 * the entry that has the same id with a copy holding the result or the error. The nextId counter
 * keeps ids unique, and Seed resets it from the loaded history. IsRunning blocks overlapping runs
 * and Clear, and IsLoadingScripts guards LoadScriptsAsync in the same way.
 */
using System.Globalization;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// Состояние окна терминала: история команд с прогоном и работа со scripts из package.json.
public sealed class WorkspaceTerminalModel : ProjectsObservable
{
    private readonly ProjectsHub hub;
    private IReadOnlyList<TerminalEntry> entries = [];
    private string command = "";
    /// <summary>
    /// Default working directory, which EffectiveDirectory also falls back to when the field is
    /// blank.
    /// </summary>
    private string directory = "/work";
    private string timeoutText = "";
    private string search = "";
    /// <summary>
    /// Last id handed out; it is increased before use, so the first run after an empty Seed gets id
    /// 1.
    /// </summary>
    private int nextId;
    private bool isRunning;
    private IReadOnlyList<string>? scripts;
    private string? scriptsError;
    private bool isLoadingScripts;

    public WorkspaceTerminalModel(string workspaceId, ProjectsHub hub)
    {
        WorkspaceId = workspaceId;
        this.hub = hub;
        Root = hub;
    }

    public string WorkspaceId { get; }

    public IReadOnlyList<TerminalEntry> Entries
    {
        get => entries;
        private set => Change(ref entries, value);
    }

    public string Command
    {
        get => command;
        set => Change(ref command, value);
    }

    public string Directory
    {
        get => directory;
        set => Change(ref directory, value);
    }

    public string TimeoutText
    {
        get => timeoutText;
        set => Change(ref timeoutText, value);
    }

    public string Search
    {
        get => search;
        set => Change(ref search, value);
    }

    public bool IsRunning
    {
        get => isRunning;
        private set => Change(ref isRunning, value);
    }

    /// Scripts из package.json проекта; `null` — ещё не пытались.
    public IReadOnlyList<string>? Scripts
    {
        get => scripts;
        private set => Change(ref scripts, value);
    }

    public string? ScriptsError
    {
        get => scriptsError;
        private set => Change(ref scriptsError, value);
    }

    public bool IsLoadingScripts
    {
        get => isLoadingScripts;
        private set => Change(ref isLoadingScripts, value);
    }

    /// <summary>
    /// Uses the machine maximum, then its default timeout, then 120 when no capabilities are known.
    /// Timeout parses TimeoutText with the invariant culture, falls back to the default when
    /// parsing fails, and clamps the value with this maximum; for example, text "abc" with
    /// CommandTimeout 60 gives 60 before clamping.
    /// </summary>
    public int MaxTimeout => hub.Capabilities?.MaxCommandTimeout ?? hub.Capabilities?.CommandTimeout ?? 120;

    /// Таймаут из поля, зажатый в пределы возможностей машины.
    public int Timeout => WorkspaceRules.ClampTimeout(
        int.TryParse(TimeoutText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : hub.Capabilities?.CommandTimeout ?? 120,
        MaxTimeout);

    /// <summary>
    /// Reads the field rather than the property; a whitespace-only value gives "/work".
    /// </summary>
    public string EffectiveDirectory => directory.Trim().Length > 0 ? directory.Trim() : "/work";

    /// История по поисковому фильтру: команда или вывод.
    public IReadOnlyList<TerminalEntry> VisibleEntries
    {
        get
        {
            // An entry matches when the folded needle appears in either its command or its output.
            var needle = ProjectsText.Folded(search.Trim());
            return needle.Length == 0 ? Entries : Entries.Where(entry =>
                ProjectsText.Folded(entry.Command).Contains(needle, StringComparison.Ordinal) ||
                ProjectsText.Folded(entry.Output).Contains(needle, StringComparison.Ordinal)).ToList();
        }
    }

    /// <summary>
    /// Repeats the guard at the start of RunAsync, so a UI bound to it cannot start a run that
    /// would be ignored.
    /// </summary>
    public bool CanRun => Command.Trim().Length > 0 && !IsRunning;

    /// Выполняет команду и добавляет запись в историю; сетевой отказ — запись без результата.
    public async Task RunAsync()
    {
        var text = Command.Trim();
        if (text.Length == 0 || IsRunning) return;
        IsRunning = true;
        try
        {
            // The id is captured before the await, so the later update finds this entry even if
            // the history changes in the meantime.
            nextId++;
            var id = nextId;
            var dir = EffectiveDirectory;
            // The entry is added before execution so it shows while running; TakeLast keeps only
            // the newest TerminalHistoryLimit entries and drops the oldest.
            Entries = Entries.Append(new TerminalEntry(id, text, dir)).TakeLast(WorkspaceRules.TerminalHistoryLimit).ToList();
            Command = "";
            ExecResult? result = null;
            string? failure = null;
            try
            {
                // Timeout is read at call time, so it reflects the field as it was when the run
                // started.
                result = await hub.Services.Code.ExecAsync(WorkspaceId, text, dir, Timeout);
            }
            catch (Exception failureValue) when (ProjectsFailures.IsWithoutResponse(failureValue))
            {
                // This clause comes before the general one, so a lost connection gets this
                // specific message rather than the generic failure text.
                failure = "Связь прервана. Результат команды неизвестен; перед повторным запуском проверьте состояние проекта.";
            }
            catch (Exception failureValue) when (failureValue is not OperationCanceledException)
            {
                failure = ProjectsFailures.FailureText(failureValue, "Не удалось выполнить команду");
            }
            // Replacing the entry with a copy keeps its position in the list; if no entry with
            // that id remains, the list is rebuilt with nothing changed.
            Entries = Entries.Select(entry => entry.Id == id
                ? entry with { Result = result, Error = failure }
                : entry).ToList();
        }
        finally
        {
            // A cancellation still passes through here, and its entry is left with neither a
            // result nor an error.
            IsRunning = false;
        }
    }

    /// Очищает историю; во время выполнения — без действия.
    public void Clear()
    {
        // A run in progress would write its result into the history, so clearing is refused while
        // one is running.
        if (IsRunning) return;
        Entries = [];
    }

    /// Запускает запись снова: подставляет команду и каталог.
    public void Reuse(TerminalEntry entry)
    {
        Command = entry.Command;
        // Only fills in the inputs; the user still starts the run.
        Directory = entry.Directory;
    }

    /// Проверка репозитория в корне: статус и последние коммиты.
    public void UseGitInspect() => Command = "git status --short --branch && git log -10 --oneline --decorate";

    /// Читает scripts из package.json проекта; файла или скриптов нет — соответствующая подсказка.
    public async Task LoadScriptsAsync()
    {
        if (IsLoadingScripts) return;
        IsLoadingScripts = true;
        // Only the error is reset; Scripts keeps its previous list if this attempt fails.
        ScriptsError = null;
        try
        {
            // Reads one page from offset 0; a non-null NextOffset means the file is longer than
            // one page, and that is treated the same as a non-text file.
            var page = await hub.Services.Code.ReadFileAsync(WorkspaceId, "package.json", 0, WorkspaceRules.FilePageLimit);
            IReadOnlyList<string>? found = page.IsText && page.NextOffset is null
                ? WorkspaceRules.PackageScripts(page.Text)
                : null;
            // Also reached when PackageScripts itself returns null.
            if (found is null)
            {
                ScriptsError = "Не удалось прочитать scripts из package.json.";
                return;
            }
            Scripts = found;
            // An empty list is still stored, so Scripts is non-null ("attempted") while the hint
            // explains that nothing was found.
            if (found.Count == 0) ScriptsError = "В package.json нет scripts.";
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            ScriptsError = "Не удалось прочитать scripts из package.json.";
        }
        finally
        {
            IsLoadingScripts = false;
        }
    }

    /// Снимок снаружи окна.
    public void Seed(IReadOnlyList<TerminalEntry> entries, string command = "")
    {
        Entries = entries;
        // Continues numbering from the highest loaded id: for example, ids 3 and 7 give nextId 7,
        // so the next run gets id 8.
        nextId = entries.Count == 0 ? 0 : entries.Max(entry => entry.Id);
        Command = command;
    }
}
