using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Local;

internal sealed partial class ActionExecutor
{
    public const int DefaultTimeout = 120;
    public const int TimeoutMinimum = 1;
    public const int TimeoutMaximum = 900;
    public const int OutputLimit = 200_000;

    private readonly Configuration configuration;
    private readonly ProcessRegistry processes;
    private readonly Checkpoints checkpoints;
    private readonly ISandbox sandbox;
    private readonly ICommandRunner runner;

    public ActionExecutor(Configuration configuration, ProcessRegistry processes, Checkpoints checkpoints,
        ISandbox sandbox, ICommandRunner? runner = null)
    {
        this.configuration = configuration;
        this.processes = processes;
        this.checkpoints = checkpoints;
        this.sandbox = sandbox;
        this.runner = runner ?? CommandRunner.Default;
    }

    /// <summary>The backend the dispatcher prepares command runs against (<c>19-9</c>).</summary>
    public ISandbox Sandbox => sandbox;

    /// <summary>
    /// Integer division in memory_mib drops the remainder, so 16,000,000,000 bytes reports 15258.
    /// Every network value except Closed, null included, reports "on".
    /// </summary>
    public JsonObject Capacity(NetworkAccess? network) => new()
    {
        ["ok"] = true,
        ["kind"] = "device",
        ["version"] = configuration.AppVersion,
        ["platform"] = LocalPlatform.Name,
        ["cpus"] = Environment.ProcessorCount,
        ["memory_mib"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
        ["net"] = network == NetworkAccess.Closed ? "off" : "on",
        ["sandbox"] = sandbox.Facts.Kind,
        // The shell the device's run_command takes — narrated into the system prompt so the model types that
        // shell's syntax rather than an assumed Unix one.
        ["shell"] = configuration.Shell.Name,
    };


    public JsonObject Usage(WorkspaceFolder folder)
    {
        var root = new WorkspaceRoot(folder.Path);
        return new JsonObject
        {
            ["ok"] = true,
            // The folder's real size, mounts included (`19-10`).
            ["disk_bytes"] = FileActions.DiskUsage(root),
        };
    }

    public JsonObject Tree(WorkspaceFolder folder, JsonNode? arguments)
    {
        var root = new WorkspaceRoot(folder.Path);
        var path = OptionalString(arguments, "path") ?? "";
        var depth = OptionalInt(arguments, "depth") ?? 2;
        // Math.Clamp runs on the long before the cast, so a depth outside the int range saturates
        // instead of wrapping. For example, 2^40 becomes int.MaxValue. Negative depths pass
        // through unchanged.
        return FileActions.Tree(root, path, (int)Math.Clamp(depth, int.MinValue, int.MaxValue));
    }

    public PreparedRead PrepareRead(WorkspaceFolder folder, JsonNode? arguments)
    {
        var root = new WorkspaceRoot(folder.Path);
        var requested = RequiredString(arguments, "path");
        var target = root.Resolve(requested);
        var file = FileActions.Load(root, target);
        return new PreparedRead(
            requested,
            target,
            file,
            OptionalInt(arguments, "offset") ?? 0,
            OptionalInt(arguments, "limit") ?? FileActions.DefaultReadChunk,
            SecretFiles.LooksSecret(target.Relative) || (file.Content is { } s && SecretFiles.ContainsPrivateKey(s)));
    }

    public JsonObject FinishRead(PreparedRead prepared)
    {
        return FileActions.ReadResponse(prepared.File, prepared.RequestedPath, prepared.Offset, prepared.Limit);
    }

    public PreparedWrite PrepareWrite(WorkspaceFolder folder, JsonNode? arguments)
    {
        var root = new WorkspaceRoot(folder.Path);
        var requested = RequiredString(arguments, "path");
        var target = root.Resolve(requested);
        if (target.IsRoot)
        {
            // Resolving "/work" names the folder; without this check the write would fall through to
            // FileActions.Write, build the terminal component "" and only surface a moment later as an
            // out-of-root rejection — a path error the model can reason about, not the internal one it got.
            throw new ActionException(
                ActionErrorCode.PathInvalid,
                "Нельзя записать файл на место самой папки: укажите имя файла.");
        }

        // The wire types make "both" and "neither" unrepresentable, so a body carrying either is someone
        // else's protocol rather than a broken one of ours — `unsupported` is kept for exactly that.
        var text = OptionalString(arguments, "content");
        var encoded = OptionalString(arguments, "content_b64");
        byte[] content;
        // Exactly one of content and content_b64 must be present. Either both or neither goes to
        // the error below.
        if (text is not null && encoded is null)
        {
            content = Encoding.UTF8.GetBytes(text);
        }
        else if (text is null && encoded is not null)
        {
            try
            {
                // Convert.FromBase64String skips whitespace, so this check is what makes a body
                // like "QU JD" a rejection rather than a quiet decode. It throws FormatException
                // so that both failures share the single error below.
                if (encoded.Any(char.IsWhiteSpace)) throw new FormatException();
                content = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                throw new ActionException(ActionErrorCode.Unsupported, "Поле content_b64 — не base64.");
            }
        }
        else
        {
            throw new ActionException(
                ActionErrorCode.Unsupported,
                "Нужно ровно одно из полей: content или content_b64.");
        }

        // The limit counts encoded bytes, not characters. For example, 3,000,000 Cyrillic
        // characters are 6,000,000 UTF-8 bytes and are refused.
        if (content.Length > 5_000_000)
        {
            throw new ActionException(
                ActionErrorCode.FileTooLarge,
                "Файл больше 5000000 байт: запись таких файлов не поддерживается.");
        }

        // A prior version too big to checkpoint must not be overwritten un-restorably: refuse the
        // whole write unless the checkpoint (which checks that same limit) can actually be taken.
        var priorVersion = FileActions.CurrentContent(root, target, checkpoints.FileLimit);
        // Only FileTooLarge aborts here. The limit is the checkpoint store's own FileLimit, so any
        // prior version that passes this check can be recorded.
        if (priorVersion.Error is { Code: ActionErrorCode.FileTooLarge })
        {
            throw new ActionException(
                ActionErrorCode.FileTooLarge,
                $"Прежний файл {target.Relative} слишком велик, чтобы сохранить его для отката, поэтому он не перезаписывается.");
        }

        return new PreparedWrite(requested, root, target, content, priorVersion.Get());
    }

    public JsonObject CommitWrite(
        PreparedWrite prepared,
        WorkspaceFolder folder,
        ActionCall call)
    {
        try
        {
            // The checkpoint is taken before the write, so a CheckpointException leaves the file
            // untouched. When Write returns candidates, a second Record is made that carries them
            // alongside the same Before.
            checkpoints.Record(folder.WorkspaceId, prepared.Root.Path, call.TurnId, call.Id,
                prepared.Target.Relative, prepared.Before);
            var candidates = FileActions.Write(prepared.Root, prepared.Target, prepared.Data);
            if (candidates.Count > 0)
            {
                checkpoints.Record(folder.WorkspaceId, prepared.Root.Path, call.TurnId, call.Id,
                    prepared.Target.Relative, prepared.Before, candidates);
            }
        }
        catch (CheckpointException ex)
        {
            throw new ActionException(
                ActionErrorCode.Internal,
                $"Файл не записан: {ex.Message}");
        }
        return new JsonObject
        {
            ["ok"] = true,
            ["path"] = prepared.RequestedPath,
            ["bytes"] = prepared.Data.Length,
        };
    }

    public PreparedExec PrepareExec(WorkspaceFolder folder, JsonNode? arguments)
    {
        var root = new WorkspaceRoot(folder.Path);
        var command = RequiredString(arguments, "cmd");
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ActionException(ActionErrorCode.Unsupported, "Пустая команда.");
        }
        if (command.Contains('\0'))
        {
            throw new ActionException(ActionErrorCode.Unsupported, "В команде есть недопустимый символ.");
        }
        // "/work" is the guest path that names the folder itself, so a call without cwd runs at
        // the workspace root.
        var cwd = OptionalString(arguments, "cwd") ?? "/work";
        var target = root.Resolve(cwd);
        // With creatingMissing: false, a missing working directory is refused while the call is prepared
        // and is never made on the user's disk.
        root.OpenDirectory(target.Components, creatingMissing: false);

        var environment = new Dictionary<string, string>();
        if (Json.At(arguments, "env") is { } env)
        {
            if (env is not JsonObject fields)
            {
                throw new ActionException(ActionErrorCode.Unsupported,
                    "Поле env должно быть объектом со строковыми значениями.");
            }
            foreach (var (name, value) in fields)
            {
                // Validated here, in the executor that owns the contract, rather than inherited from
                // the tool schema's texts — those texts drew no line at all, and a
                // null entry would have aborted dispatch instead of refusing one call.
                if (!VariableName().IsMatch(name) || Json.Str(value) is not { } text || text.Contains('\0'))
                {
                    throw new ActionException(
                        ActionErrorCode.Unsupported,
                        $"Переменная окружения «{name}» задана неверно.");
                }
                environment[name] = text;
            }
        }

        // The clamp applies to the long before narrowing. For example, 0 becomes 1, -5 becomes 1
        // and 5000 becomes 900.
        var timeout = (int)Math.Clamp(
            OptionalInt(arguments, "timeout_seconds") ?? DefaultTimeout,
            TimeoutMinimum,
            TimeoutMaximum);
        return new PreparedExec(command, root, root.AbsolutePath(target), environment, timeout);
    }

    /// <summary>
    /// Runs the prepared command through this configuration's shell (<see cref="CommandShell"/>), inside
    /// the per-call sandbox (<c>19-5</c>/<c>19-8</c>) unless <paramref name="sandboxed"/> is false.
    /// </summary>
    public async Task<JsonObject> ExecAsync(
        PreparedExec prepared,
        NetworkAccess network,
        string callId,
        string workspaceId,
        bool sandboxed = true)
    {
        var shell = configuration.Shell;
        var guest = GuestCommand.Localize(
            prepared.Command,
            GuestCommand.RootFrom(prepared.Root.Path, prepared.WorkingDirectory));
        var (arguments, rawArguments) = shell.Launch(guest);
        var spec = new CommandSpec
        {
            Executable = shell.Executable,
            Arguments = arguments,
            RawArguments = rawArguments,
            Environment = EnvironmentWith(prepared.Environment),
            WorkingDirectory = prepared.WorkingDirectory,
            Timeout = TimeSpan.FromSeconds(prepared.Timeout),
            OutputLimit = OutputLimit,
        };
        // Sandboxing is skipped only when sandboxed is false. The process is registered under its
        // call and workspace as soon as it starts.
        var outcome = await RunAsync(
            spec,
            sandboxed ? SandboxConfiguration(prepared.Root, network) : null,
            running => processes.Register(running, callId, workspaceId)).ConfigureAwait(false);
        if (outcome.Cancelled)
        {
            throw new ActionException(ActionErrorCode.Cancelled, "Команда остановлена.");
        }
        // A cmd.exe failure carries no hint for the model, so the executor adds one when the note applies.
        var windows = GuestCommand.WindowsNote(shell, outcome.ExitCode, outcome.Stderr);
        // When stderr is empty, the note stands alone. Otherwise trailing whitespace is trimmed
        // and a blank line separates the two, so "x\n" becomes "x\n\n" followed by the note.
        var stderr = windows is null
            ? outcome.Stderr
            : outcome.Stderr.Length == 0 ? windows : outcome.Stderr.TrimEnd() + "\n\n" + windows;
        return new JsonObject
        {
            ["ok"] = outcome.ExitCode == 0,
            ["exit_code"] = outcome.ExitCode,
            ["stdout"] = outcome.Stdout,
            ["stderr"] = stderr,
            ["timed_out"] = outcome.TimedOut,
            ["duration_ms"] = outcome.DurationMs,
            ["truncated"] = outcome.Truncated,
        };
    }

    /// <summary>
    /// Runs <paramref name="spec"/>, inside the per-call sandbox (<c>19-5</c>) when one is given.
    /// </summary>
    private async Task<CommandOutcome> RunAsync(
        CommandSpec spec,
        SandboxConfiguration? confinement,
        Action<RunningCommand> onStart)
    {
        IDisposable? lease = null;
        if (confinement is not null)
        {
            try
            {
                var confined = sandbox.Confine(confinement, spec);
                spec = confined.Spec;
                lease = confined.Lease;
            }
            catch (SandboxException ex)
            {
                throw new ActionException(ActionErrorCode.Internal, $"Не удалось запустить команду: {ex.Message}.");
            }
        }
        try
        {
            return await runner.RunAsync(spec, onStart).ConfigureAwait(false);
        }
        finally
        {
            // The lease is released whether the run returns, throws or is cancelled. If Confine
            // itself threw, there is no lease to release.
            lease?.Dispose();
        }
    }

    public SandboxConfiguration SandboxConfiguration(WorkspaceRoot root, NetworkAccess network) =>
        new()
        {
            Workspace = root.Path,
            TemporaryDirectories = configuration.Sandbox.TemporaryDirectories,
            WritableServiceDirectories = configuration.Sandbox.WritableServiceDirectories,
            DeniedPaths = configuration.Sandbox.DeniedPaths,
            ReadGuardedPaths = configuration.Sandbox.ReadGuardedPaths,
            HiddenRules = root.Ignore.SandboxRules(root.Path),
            Ignore = root.Ignore,
            HiddenRoot = root.Path,
            Network = network,
        };

    private Dictionary<string, string> EnvironmentWith(IReadOnlyDictionary<string, string> extra)
    {
        // The dictionary is a copy of BaseEnvironment, so the configuration is never mutated. On
        // Windows, names compare case-insensitively, so "Path" from the call replaces the
        // inherited "PATH" instead of adding a second entry.
        var variables = new Dictionary<string, string>(
            configuration.BaseEnvironment,
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Inherited PWD and OLDPWD describe this process's directories, not the command's
        // WorkingDirectory, so they are dropped rather than passed on stale.
        variables.Remove("PWD");
        variables.Remove("OLDPWD");

        if (!OperatingSystem.IsWindows())
        {
            // TryAdd keeps any HOME or SHELL already in the base environment.
            variables.TryAdd("HOME", configuration.HomePath);
            variables.TryAdd("SHELL", configuration.Shell.Executable);
            // LANG or LC_ALL already set is the user's choice, which this UTF-8 default must not override.
            if (!variables.ContainsKey("LANG") && !variables.ContainsKey("LC_ALL")) variables["LANG"] = "en_US.UTF-8";
        }

        // The call's own variables are applied last and override everything, including the HOME,
        // SHELL and LANG defaults above.
        foreach (var (name, value) in extra) variables[name] = value;
        return variables;
    }

    // ---- haven_diff -------------------------------------------------------------------------------
    //
    // Real git, run in the guest with the network off and every mutation stopped — used only when the
    // workspace is already a repository, so nothing is ever created on the user's disk. Without one the
    // diff is the checkpoints' own record, one file at a time, in this process.

    /// <summary>How long the per-file pass over untracked files may spend before the diff is cut short.</summary>
    public static readonly TimeSpan UntrackedBudget = TimeSpan.FromSeconds(40);

    public async Task<JsonObject> DiffAsync(WorkspaceFolder folder, JsonNode? arguments, string? turnId)
    {
        var root = new WorkspaceRoot(folder.Path);
        // An empty base counts as no base.
        var baseline = OptionalString(arguments, "base") is { Length: > 0 } b ? b : null;
        var git = configuration.GitPath;
        // Without a configured git or an existing repository, the checkpoint record is the only
        // source, and nothing is ever initialised.
        if (git is null || !HasGitDirectory(root)) return CheckpointDiff(root, folder.WorkspaceId, turnId);
        // Validated again at the place the process is built — a tool call is the whole boundary.
        if (baseline is not null && !GitDiff.IsValidBase(baseline))
            throw new ActionException(ActionErrorCode.Unsupported, $"Недопустимая опорная точка сравнения: {baseline}.");

        // One invocation, the whole listing, with hidden paths filtered out before any path is named back
        // to the model.
        var (status, statusTruncated) = await RunGitAsync(git, root, GitDiff.StatusArguments).ConfigureAwait(false);
        // A truncated status would name only part of the changed files, so the whole diff is
        // refused instead.
        if (statusTruncated) throw new ActionException(
            ActionErrorCode.Internal,
            "Изменённых файлов слишком много, чтобы показать разницу. Сузьте задачу или посмотрите git status командой.");
        // Hidden paths leave the listing, and so do untracked files that the default exclusions
        // cover. Secret-looking paths stay listed, and Usable withholds only their content.
        var files = GitDiff.ParseStatus(status).Where(file => !root.Ignore.IsHidden(file.Path, false) &&
            !(file.Status == "added" && GitDiff.IsDefaultExcluded(file.Path))).ToList();

        // Hidden and secret paths never reach the model, not even as a diff block.
        bool Usable(string path) => !root.Ignore.IsHidden(path, false) && !SecretFiles.LooksSecret(path);

        var (tracked, _) = await RunGitAsync(git, root,
            ["diff", .. GitDiff.Flags, .. (baseline is null ? Array.Empty<string>() : new[] { baseline })])
            .ConfigureAwait(false);
        var output = GitDiff.FilterBlocks(tracked, Usable);
        var framed = false;
        // Untracked files are added only when comparing the working tree. With a baseline, only
        // the tracked diff is shown.
        if (baseline is null)
        {
            var clock = Stopwatch.StartNew();
            foreach (var added in files.Where(file => file.Status == "added" && Usable(file.Path)))
            {
                // No flag is set here because output already exceeds the cap. The Prefix below
                // then shortens it, and the truncated comparison reports that.
                if (UnicodeText.Count(output) > GitDiff.CharacterLimit) break;
                // Running out of time can leave output under the cap, so this case alone needs
                // framed to report the diff as cut short.
                if (clock.Elapsed > UntrackedBudget) { framed = true; break; }
                var (block, _) = await RunGitAsync(git, root,
                    ["diff", .. GitDiff.Flags, "--no-index", "--", "/dev/null", added.Path]).ConfigureAwait(false);
                output += GitDiff.FilterBlocks(block, Usable);
            }
        }
        var text = UnicodeText.Prefix(output, GitDiff.CharacterLimit);
        return new JsonObject
        {
            ["ok"] = true,
            ["git"] = true,
            ["files"] = new JsonArray(files.Select(file => (JsonNode)new JsonObject
                { ["path"] = file.Path, ["status"] = file.Status }).ToArray()),
            ["diff"] = text,
            ["truncated"] = framed || text.Length < output.Length,
        };
    }

    /// <summary>What there is when the folder is not a repository: the checkpoints' per-file record, which
    /// keeps only the first edit of each file — <c>before</c> is what those files held when the generation began.</summary>
    private JsonObject CheckpointDiff(WorkspaceRoot root, string workspaceId, string? turnId)
    {
        var files = new JsonArray();
        var builder = new StringBuilder();
        // Without a turn, the result is ok with an empty list and an empty diff.
        var turn = turnId is null ? null : checkpoints.Turn(workspaceId, turnId);
        if (turn is not null)
        {
            IReadOnlyList<TurnFileChange> changes;
            // An unreadable checkpoint record yields an empty diff rather than failing the call.
            try { changes = checkpoints.Changes(turn.Id); }
            catch (CheckpointException) { changes = Array.Empty<TurnFileChange>(); }
            foreach (var change in changes.Where(change => !root.Ignore.IsHidden(change.Path, false)))
            {
                files.Add(new JsonObject { ["path"] = change.Path, ["status"] = TurnFileStatuses.Wire(change.Status) });
                // A secret's content never leaves the guest, even as a diff line — the same rule reads follow.
                if (!SecretFiles.LooksSecret(change.Path))
                    builder.Append(TextDiff.Unified(change.Path, change.Before, change.After));
            }
        }
        var diff = UnicodeText.Prefix(builder.ToString(), GitDiff.CharacterLimit);
        return new JsonObject
        {
            ["ok"] = true,
            ["git"] = false,
            ["files"] = files,
            ["diff"] = diff,
            ["truncated"] = diff.Length < builder.Length,
        };
    }

    /// <summary>One <c>git</c> invocation in the guest: the network closed, optional locks off,
    /// the prompt silent, and an output bound.</summary>
    private async Task<(string Stdout, bool Truncated)> RunGitAsync(
        string git,
        WorkspaceRoot root,
        IReadOnlyList<string> arguments)
    {
        // A throwaway scratch place for `--no-index`
        var scratchRoot = configuration.Sandbox.TemporaryDirectories.FirstOrDefault()
            ?? throw new ActionException(ActionErrorCode.Internal, "Не задан временный каталог для запуска git.");
        // The sandbox's workspace becomes the scratch directory and no service directory stays
        // writable. The repository itself is reached only through "-C root.Path", while hidden
        // rules still come from the real root.
        var confinement = SandboxConfiguration(root, NetworkAccess.Closed) with
        {
            Workspace = scratchRoot,
            WritableServiceDirectories = Array.Empty<string>(),
        };
        var environment = EnvironmentWith(new Dictionary<string, string>());
        // GIT_OPTIONAL_LOCKS=0 keeps read commands such as git status from taking the index lock
        // to refresh it. GIT_TERMINAL_PROMPT=0 makes git fail instead of waiting for credentials
        // typed at a terminal.
        environment["GIT_OPTIONAL_LOCKS"] = "0";
        environment["GIT_TERMINAL_PROMPT"] = "0";
        var spec = new CommandSpec
        {
            Executable = git,
            Arguments = ["-C", root.Path, .. GitDiff.Options, .. arguments],
            Environment = environment,
            WorkingDirectory = root.Path,
            Timeout = TimeSpan.FromSeconds(30),
            OutputLimit = 1_600_000,
        };
        var outcome = await RunAsync(spec, confinement, _ => { }).ConfigureAwait(false);
        // A timeout is an error, while truncated output is returned for the caller to judge.
        if (outcome.TimedOut) throw new ActionException(ActionErrorCode.Internal, "git не ответил за 30 секунд.");
        return (outcome.Stdout, outcome.Truncated);
    }

    public static string RequiredString(JsonNode? arguments, string name) =>
        OptionalString(arguments, name)
        ?? throw new ActionException(ActionErrorCode.Unsupported, $"В вызове нет обязательного поля «{name}».");

    public static string? OptionalString(JsonNode? arguments, string name)
    {
        var node = Json.At(arguments, name);
        if (node is null) return null;
        // A present value that is not a string is refused rather than treated as absent.
        return Json.Str(node)
            ?? throw new ActionException(ActionErrorCode.Unsupported, $"Поле «{name}» должно быть строкой.");
    }

    public static long? OptionalInt(JsonNode? arguments, string name)
    {
        var node = Json.At(arguments, name);
        if (node is null) return null;
        // A present value that is not a whole number is refused rather than rounded or ignored.
        return WireJson.Whole(node)
            ?? throw new ActionException(ActionErrorCode.Unsupported, $"Поле «{name}» должно быть целым числом.");
    }

    [GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_]*\z")]
    private static partial Regex VariableName();

    public sealed record Configuration
    {
        public required string AppVersion { get; init; }
        public required string HomePath { get; init; }
        public required IReadOnlyDictionary<string, string> BaseEnvironment { get; init; }
        public required SandboxDefaults Sandbox { get; init; }
        public string? GitPath { get; init; }
        public CommandShell Shell { get; init; } = CommandShell.Default;
    }

    public sealed record PreparedRead(
        string RequestedPath,
        WorkspacePath Target,
        FileActions.LoadedFile File,
        long Offset,
        long Limit,
        bool LooksSecret);

    public sealed record PreparedWrite(
        string RequestedPath,
        WorkspaceRoot Root,
        WorkspacePath Target,
        byte[] Data,
        byte[] Before);

    public sealed record PreparedExec(
        string Command,
        WorkspaceRoot Root,
        string WorkingDirectory,
        IReadOnlyDictionary<string, string> Environment,
        int Timeout);
}
