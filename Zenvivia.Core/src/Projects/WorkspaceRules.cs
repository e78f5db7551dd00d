using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>Pure logic and limits of the project workspaces screen.</summary>
public static class WorkspaceRules
{
    public const int NameLimit = 120;
    public const int DescriptionLimit = 2000;
    public const int InstructionsLimit = 20000;
    public const int FilePageLimit = 100000;
    public const int FileEditLimit = 2000000;
    public const int TerminalHistoryLimit = 50;

    /// <summary>Program text of "Review changes" sent to the workspace sandbox.</summary>
    public const string GitInspectCommand = "git status --short --branch && git log -10 --oneline --decorate";

    /// <summary>Human readable label of machine status value.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "ready" => "готов",
        "running" => "выполняется",
        "hibernated" => "машина остановлена",
        "error" => "ошибка",
        _ => status,
    };

    /// <summary>Human readable label of the workspace runtime.</summary>
    public static string RuntimeLabel(string runtime) => runtime switch
    {
        "sandbox" => "песочница",
        "files" => "только файлы",
        _ => runtime,
    };

    /// <summary>Human readable label of a coding task status.</summary>
    public static string TaskStatusLabel(string status) => status switch
    {
        "running" => "выполняется",
        "done" => "готово",
        "awaiting_user" => "ожидает ответа",
        "failed" => "ошибка",
        "cancelled" => "отменена",
        _ => status,
    };

    /// <summary>Tone of a task status badge.</summary>
    public static StatusTone TaskStatusTone(string status) => status switch
    {
        "running" => StatusTone.Accent,
        "done" => StatusTone.Success,
        "awaiting_user" => StatusTone.Warning,
        "failed" or "cancelled" => StatusTone.Danger,
        _ => StatusTone.Neutral,
    };

    /// <summary>The newest task of every chat of a task list.</summary>
    public static IReadOnlyDictionary<string, WorkspaceTask> LatestTaskByChat(IReadOnlyList<WorkspaceTask> tasks)
    {
        var latest = new Dictionary<string, WorkspaceTask>(StringComparer.Ordinal);
        foreach (var task in tasks)
        {
            if (task.ChatId is { } chatId)
            {
                // TryAdd keeps the first task seen for each chat, so it is the newest only when
                // the list is ordered newest first. Tasks without a chat id are skipped.
                latest.TryAdd(chatId, task);
            }
        }
        return latest;
    }

    /// <summary>One-line summary of a task: status and changed files count.</summary>
    public static string TaskSummary(WorkspaceTask task)
    {
        var status = TaskStatusLabel(task.Status);
        // The file count is left out when no files changed.
        return task.ChangedFiles.Count == 0 ? status : status + " · " + Format.FileCount(task.ChangedFiles.Count);
    }

    /// <summary>Repository address without protocol and ".git" suffix.</summary>
    public static string ShortRepo(string repoUrl)
    {
        var value = repoUrl.Trim();
        if (value.EndsWith(".git", StringComparison.Ordinal))
        {
            value = value[..^4];
        }
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (value.StartsWith(scheme, StringComparison.Ordinal))
            {
                return value[scheme.Length..];
            }
        }
        if (value.StartsWith("git@", StringComparison.Ordinal))
        {
            var colon = value.IndexOf(':');
            if (colon >= 0)
            {
                return value[4..colon] + "/" + value[(colon + 1)..];
            }
        }
        return value;
    }

    /// <summary>
    /// Status line of a workspace: machine first, then repository, then the latest
    /// task or error and hibernation.
    /// </summary>
    public static string StatusText(WorkspaceDetail detail)
    {
        var workspace = detail.Workspace;
        // A runner name, when present, replaces the runtime label.
        var parts = new List<string> { detail.Runner?.Name ?? RuntimeLabel(workspace.Runtime) };
        var repo = ShortRepo(workspace.RepoUrl);
        if (repo.Length > 0)
        {
            parts.Add(workspace.RepoBranch.Length == 0 ? repo : repo + " @ " + workspace.RepoBranch);
        }
        // Only one of these parts is added, by priority: running task, error with a message,
        // hibernation, latest task. An error status without LastError falls through to the later
        // branches. Example: "песочница · github.com/a/b @ main · задача выполняется".
        if (detail.IsRunning)
        {
            parts.Add("задача выполняется");
        }
        else if (workspace.Status == "error" && workspace.LastError is { } lastError)
        {
            parts.Add("ошибка: " + lastError);
        }
        else if (workspace.Status == "hibernated")
        {
            parts.Add(StatusLabel("hibernated"));
        }
        else if (detail.LastTask is { } task)
        {
            parts.Add("последняя задача: " + TaskStatusLabel(task.Status));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>HTTPS and SSH repository addresses the server accepts.</summary>
    public static bool IsRepoUrlValid(string value)
    {
        value = value.Trim();
        if (value.Length == 0)
        {
            // An empty address is accepted.
            return true;
        }
        // Whitespace anywhere inside the trimmed value rejects it.
        if (value.Any(char.IsWhiteSpace))
        {
            return false;
        }
        bool HasBothSides(string rest, char separator)
        {
            var separatorIndex = rest.IndexOf(separator);
            // The separator needs text on both sides: "host/x" passes, while "/x" and "host/"
            // fail.
            return separatorIndex > 0 && separatorIndex + 1 < rest.Length;
        }
        if (value.StartsWith("https://", StringComparison.Ordinal))
        {
            return HasBothSides(value["https://".Length..], '/');
        }
        // Plain http is rejected here, even though ShortRepo strips it.
        return value.StartsWith("git@", StringComparison.Ordinal) && HasBothSides(value["git@".Length..], ':');
    }

    /// <summary>Relative repository path of a file that may be created.</summary>
    public static bool IsNewFilePathValid(string path)
    {
        // Absolute paths and backslashes are rejected, so only relative paths with forward slashes
        // pass.
        if (path.Length == 0 || path.StartsWith('/') || path.Contains('\\'))
        {
            return false;
        }
        // Control characters below 32 are rejected. A space (32) is allowed.
        if (path.Any(letter => letter < 32))
        {
            return false;
        }
        // Empty segments reject "a//b" and a trailing slash. Any ".", ".." or ".git" segment is
        // rejected at any depth.
        return path.Split('/').All(part => part.Length > 0 && part != "." && part != ".." && part != ".git");
    }

    /// <summary>File name — the last path component otherwise the whole path.</summary>
    public static string BaseName(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;

    /// <summary>Directory part of a repository path, empty for the root.</summary>
    public static string DirectoryName(string path)
    {
        var parts = path.Split('/');
        // Drops the last segment: "src/app/main.cs" gives "src/app", and "main.cs" gives "".
        return string.Join("/", parts.Take(parts.Length - 1));
    }

    /// <summary>Directories with vendored or generated files collapsed in folder mode.</summary>
    public static IReadOnlySet<string> IgnoredDirectories { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ".git", "node_modules", ".venv", "venv", "__pycache__", ".mypy_cache",
        ".pytest_cache", "dist", "build", ".next", "target",
    };

    /// <summary>Whether a directory may be expanded in the file tree.</summary>
    public static bool IsExpandable(string path) => !IgnoredDirectories.Contains(BaseName(path));

    /// <summary>Timeout clamped to the supported range.</summary>
    public static int ClampTimeout(int value, int maximum) => Math.Max(1, Math.Min(maximum, value));

    /// <summary>Footer of command output: exit code, timeout, duration, truncation.</summary>
    public static string ExecFooter(ExecResult result)
    {
        var parts = new List<string> { string.Create(CultureInfo.InvariantCulture, $"exit {result.ExitCode}") };
        if (result.TimedOut)
        {
            parts.Add("таймаут");
        }
        // Under 1000 ms the duration shows in milliseconds. From 1000 up it shows in seconds with
        // one decimal, and dividing by 1000.0 keeps the fraction, so 1530 ms shows as about 1.5
        // seconds.
        parts.Add(result.DurationMs < 1000
            ? result.DurationMs.ToString(CultureInfo.InvariantCulture) + " мс"
            : Format.Decimal(result.DurationMs / 1000.0, 1) + " с");
        if (result.IsTruncated)
        {
            parts.Add("вывод обрезан");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>Body of a command result: program output, then error output.</summary>
    public static string ExecOutput(ExecResult result)
    {
        // Only one trailing newline is dropped, so joining with "\n" leaves no blank line between
        // the two outputs.
        static string Strip(string text) => text.EndsWith('\n') ? text[..^1] : text;
        var parts = new List<string>();
        if (result.Stdout.Length > 0)
        {
            parts.Add(Strip(result.Stdout));
        }
        if (result.Stderr.Length > 0)
        {
            parts.Add("[stderr]\n" + Strip(result.Stderr));
        }
        // When both outputs are empty, the result is an empty string.
        return string.Join("\n", parts);
    }

    /// <summary>Quick command suggestions taken from "package.json" scripts.</summary>
    public static IReadOnlyList<string>? PackageScripts(string text)
    {
        // Null means the text has no "scripts" object. An empty object yields an empty list.
        if (Json.At(Json.Parse(text), "scripts") is not JsonObject scripts)
        {
            return null;
        }
        var list = new List<string>();
        // Names are sorted ordinally, so the suggestions keep a stable order whatever the order in
        // the file.
        list.AddRange(scripts.Select(pair => pair.Key).Order(StringComparer.Ordinal).Select(name => "npm run " + name));
        return list;
    }

    /// <summary>Appends a ready template to the existing instructions text.</summary>
    public static string AppendTemplate(string template, string instructions) =>
        ProjectsText.Prefix(string.Join("\n\n", new[] { instructions, template }.Where(part => part.Length > 0)), InstructionsLimit);

    /// <summary>Instructions templates offered in the project card.</summary>
    public static IReadOnlyList<(string Title, string Text)> InstructionTemplates { get; } =
    [
        ("React / TypeScript", "Стек: React, TypeScript. Используй существующие компоненты и стили проекта.\n"
            + "Проверки: перед завершением запусти команды build, lint и тесты, если они настроены в package.json.\n"
            + "Ограничения: не меняй API, зависимости и конфигурацию развёртывания без явной просьбы."),
        ("Python", "Стек: Python. Соблюдай структуру и стиль существующего кода.\n"
            + "Проверки: запусти pytest, если он настроен в проекте; сообщи результат.\n"
            + "Ограничения: не меняй миграции и зависимости без явной просьбы."),
        ("Проверки и ограничения", "Стек: [укажите стек проекта].\n"
            + "Проверки: [укажите точные команды сборки, линтера и тестов].\n"
            + "Ограничения: сохраняй публичные интерфейсы; уточняй неоднозначные требования; "
            + "в конце перечисли изменения и результаты проверок."),
    ];
}
