/*
 * Keeps a list of local folders bound to server workspaces, keyed by workspace id, and saves it to
 * a file. The constructor loads the stored array through Decode, which drops the whole file if any
 * entry fails WorkspaceFolder.FromJson. Add checks the id against WorkspaceIdPattern and the path
 * through Validate, then calls Store. Remove and the Update-based setters likewise build a changed
 * copy of the dictionary and pass it to Save, which writes the snapshot before swapping it in.
 * Every read and change holds the same gate lock. WorkspacePath gives a file's location under a
 * folder root as a list of components, and two paths are equal when their components match.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Zenvivia.Core.Json;

namespace Zenvivia.Core.Local;

/// <summary>
/// Папка, которую пользователь сам выбрал как рабочее пространство чата.
/// </summary>
public sealed record WorkspaceFolder
{
    /// <summary>
    /// Id рабочего пространства на сервере, к которому привязана папка.
    /// </summary>
    public required string WorkspaceId { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Add sets this to the resolved directory that Validate returned, not to the text the caller
    /// passed in.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Режим доступа к файлам этой папки; по умолчанию — спрашивать пользователя.
    /// </summary>
    public FolderMode Mode { get; init; } = FolderMode.Ask;

    /// <summary>
    /// Доступ к сети для этой папки. Записи без этого поля
    /// читаются без него.
    /// </summary>
    public NetworkAccess? Network { get; init; }

    /// <summary>
    /// with-copies made by Rename, SetMode and SetNetwork keep this value, so the folder's place in
    /// Ordered does not change on edits.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// То же, что <c>WorkspaceId</c>.
    /// </summary>
    public string Id => WorkspaceId;

    /// <summary>Запись папки для файла на диске.</summary>
    internal JsonObject Json
    {
        get
        {
            JsonObject value = new()
            {
                ["workspace_id"] = WorkspaceId,
                ["name"] = Name,
                ["path"] = Path,
                ["mode"] = FolderModes.Wire(Mode),
                ["added_at"] = UnixTime.Seconds(AddedAt),
            };
            // The network key is written only when the value is set, so an unset value is read
            // back as a missing key.
            if (Network is { } network)
            {
                value["network"] = NetworkAccesses.Wire(network);
            }
            return value;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the entry is unusable, so Decode can reject the whole
    /// file.
    /// </summary>
    internal static WorkspaceFolder? FromJson(JsonNode node)
    {
        // A missing required field or an unparseable mode rejects the entry.
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "workspace_id")) is not { } id
            || Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "name")) is not { } name
            || Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "path")) is not { } path
            || FolderModes.Parse(Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "mode"))) is not { } mode
            || WireJson.Number(Zenvivia.Core.Json.At(node, "added_at")) is not { } added)
        {
            return null;
        }
        JsonNode? networkNode = Zenvivia.Core.Json.At(node, "network");
        // An absent network key is allowed, but a present value that NetworkAccesses cannot parse
        // rejects the entry.
        if (networkNode is not null && NetworkAccesses.Parse(Zenvivia.Core.Json.Str(networkNode)) is null)
        {
            return null;
        }
        return new WorkspaceFolder
        {
            WorkspaceId = id,
            Name = name,
            Path = path,
            Mode = mode,
            Network = NetworkAccesses.Parse(Zenvivia.Core.Json.Str(networkNode)),
            AddedAt = UnixTime.From(added),
        };
    }
}

/// <summary>
/// Почему папку не принимают как рабочее пространство чата.
/// </summary>
public sealed class WorkspaceFolderException : Exception
{
    public enum Failure
    {
        NotADirectory,
        TooBroad,
        Protected,
        AlreadyAdded,
        UnknownWorkspace,
        InvalidWorkspaceId,
        DefaultFolder
    }

    /// <summary>
    /// Lets callers branch on the reason without parsing the localized message.
    /// </summary>
    public Failure Kind { get; }

    /// <summary>
    /// Holds the path or the workspace id the failure refers to, and is null for InvalidWorkspaceId
    /// and DefaultFolder.
    /// </summary>
    public string? Subject { get; }

    private WorkspaceFolderException(Failure kind, string? subject, string message)
        : base(message)
    {
        Kind = kind;
        Subject = subject;
    }

    public static WorkspaceFolderException NotADirectory(string path) =>
        new(Failure.NotADirectory, path, $"Это не папка: {path}.");

    public static WorkspaceFolderException TooBroad(string path) => new(Failure.TooBroad, path,
        $"Папка слишком широкая: {path}. Выберите папку проекта, а не весь диск или домашний каталог.");

    public static WorkspaceFolderException Protected(string path) => new(Failure.Protected, path,
        $"Эту папку выбрать нельзя: в ней или рядом лежат ключи, пароли или данные приложения ({path}).");

    public static WorkspaceFolderException AlreadyAdded(string workspaceId) => new(Failure.AlreadyAdded, workspaceId,
        "Для этого рабочего пространства папка уже выбрана.");

    public static WorkspaceFolderException UnknownWorkspace(string workspaceId) => new(Failure.UnknownWorkspace, workspaceId,
        "Для этого рабочего пространства на компьютере нет папки.");

    public static WorkspaceFolderException InvalidWorkspaceId() => new(Failure.InvalidWorkspaceId, null,
        "Сервер вернул недопустимый идентификатор рабочего пространства.");

    public static WorkspaceFolderException DefaultFolder() => new(Failure.DefaultFolder, null,
        "Папку по умолчанию убрать нельзя: в ней выполняются команды чатов без выбранной папки.");
}

/// <summary>
/// Папки, выбранные пользователем как рабочие пространства, с записью на диск.
/// Перечень меняется только после того, как новый снимок записан.
/// </summary>
public sealed partial class WorkspaceFolders
{
    private readonly string filePath;
    private readonly string homePath;
    private readonly IReadOnlyList<string> protectedPaths;
    /// <summary>
    /// In the shown code this dictionary is never changed in place; Save replaces it with a new
    /// copy.
    /// </summary>
    private Dictionary<string, WorkspaceFolder> folders;
    private readonly Lock gate = new();

    public WorkspaceFolders(string filePath, string homeDirectory,
        IEnumerable<string> protectedPaths)
    {
        this.filePath = filePath;
        // Home and protected paths are canonicalized once so that Validate compares them in the
        // same form.
        homePath = PathTools.Canonical(homeDirectory);
        this.protectedPaths = [.. protectedPaths.Select(PathTools.Canonical)];
        List<WorkspaceFolder>? stored = LocalStorage.Read(filePath, Decode);
        folders = new Dictionary<string, WorkspaceFolder>();
        // A null read result becomes an empty list. If ids repeat, the later entry wins.
        foreach (WorkspaceFolder folder in stored ?? [])
        {
            folders[folder.WorkspaceId] = folder;
        }
    }

    private static List<WorkspaceFolder>? Decode(JsonNode node)
    {
        // Any non-array root or any bad item rejects the whole file, not just that entry.
        if (node is not JsonArray array)
        {
            return null;
        }
        List<WorkspaceFolder> result = [];
        foreach (JsonNode item in array)
        {
            if (WorkspaceFolder.FromJson(item) is not { } folder)
            {
                return null;
            }
            result.Add(folder);
        }
        return result;
    }

    public IReadOnlyList<WorkspaceFolder> All()
    {
        lock (gate)
        {
            // Ordered builds a new list, so the caller gets a snapshot that later changes do not
            // affect.
            return Ordered(folders);
        }
    }

    public WorkspaceFolder? Folder(string workspaceId)
    {
        lock (gate)
        {
            return folders.GetValueOrDefault(workspaceId);
        }
    }

    // Папка не должна ни быть там, где лежат ключи, ни содержать их
    // целиком: иначе запрос к папке открыл бы защищенные данные.
    public string Validate(string path) => Validate(path, homePath, protectedPaths);

    internal static string Validate(string path, string homePath,
        IReadOnlyList<string> protectedPaths)
    {
        // Only an existing directory is resolved. The resolved form is what gets checked and
        // returned.
        string? real = Directory.Exists(path) ? PathTools.RealPath(path) : null;
        if (real is null)
        {
            throw WorkspaceFolderException.NotADirectory(path);
        }
        if (PathTools.IsRoot(real) || PathTools.IsInside(homePath, real))
        {
            throw WorkspaceFolderException.TooBroad(real);
        }
        foreach (string protectedPath in protectedPaths)
        {
            // Both orders are checked, so a protected path lying under the folder fails just as a
            // folder lying under a protected path does.
            if (PathTools.IsInside(real, protectedPath) || PathTools.IsInside(protectedPath, real))
            {
                throw WorkspaceFolderException.Protected(real);
            }
        }
        return real;
    }

    // id — от сервера, поэтому его вид проверяется до записи.
    public WorkspaceFolder Add(string workspaceId, string name, string path,
        FolderMode mode = FolderMode.Ask)
    {
        // The pattern takes 1 to 128 characters: a letter or digit, then letters, digits, '.', '_'
        // or '-'. For example, "ws-1" passes while ".ws" and "" fail, and \z also rejects a
        // trailing newline. The check runs before the lock and before any disk access.
        if (!WorkspaceIdPattern().IsMatch(workspaceId))
        {
            throw WorkspaceFolderException.InvalidWorkspaceId();
        }
        lock (gate)
        {
            // The duplicate check comes before path validation, so AlreadyAdded is reported even
            // when the path is also bad.
            if (folders.ContainsKey(workspaceId))
            {
                throw WorkspaceFolderException.AlreadyAdded(workspaceId);
            }
            string validated = Validate(path);
            WorkspaceFolder folder = new()
            {
                WorkspaceId = workspaceId,
                Name = name,
                Path = validated,
                Mode = mode,
            };
            // If the write in Store throws, the exception propagates and the list in memory stays
            // as it was.
            Store(folder);
            return folder;
        }
    }

    public WorkspaceFolder? Remove(string workspaceId)
    {
        lock (gate)
        {
            // An unknown id is not an error here and returns null, whereas Update throws
            // UnknownWorkspace.
            if (!folders.TryGetValue(workspaceId, out WorkspaceFolder? folder))
            {
                return null;
            }
            // The entry is removed from a copy, so a failed Save leaves the current list
            // untouched.
            Dictionary<string, WorkspaceFolder> updated = new(folders);
            updated.Remove(workspaceId);
            Save(updated);
            return folder;
        }
    }

    /// <summary>
    /// Name is not checked. Path and AddedAt carry over through the with-copy.
    /// </summary>
    public WorkspaceFolder Rename(string workspaceId, string name) =>
        Update(workspaceId, folder => folder with { Name = name });

    /// <param name="mode">Новое значение.</param>
    /// <param name="workspaceId">Кого переназначить.</param>
    public WorkspaceFolder SetMode(FolderMode mode, string workspaceId) =>
        Update(workspaceId, folder => folder with { Mode = mode });

    /// <summary>
    /// Passing null clears the access, and the next write then omits the network key.
    /// </summary>
    public WorkspaceFolder SetNetwork(NetworkAccess? network, string workspaceId) =>
        Update(workspaceId, folder => folder with { Network = network });

    private WorkspaceFolder Update(string workspaceId, Func<WorkspaceFolder, WorkspaceFolder> change)
    {
        lock (gate)
        {
            // All three setters go through this lookup, so each of them fails the same way on an
            // unknown id.
            if (!folders.TryGetValue(workspaceId, out WorkspaceFolder? folder))
            {
                throw WorkspaceFolderException.UnknownWorkspace(workspaceId);
            }
            // The change runs under the lock, so it sees the folder exactly as it will be
            // replaced.
            WorkspaceFolder updated = change(folder);
            Store(updated);
            return updated;
        }
    }

    private void Store(WorkspaceFolder folder)
    {
        Dictionary<string, WorkspaceFolder> updated =
            new(folders) { [folder.WorkspaceId] = folder };
        Save(updated);
    }

    /// <summary>
    /// Перечень в памяти меняется только после записи на диск.
    /// </summary>
    private void Save(Dictionary<string, WorkspaceFolder> updated)
    {
        // Entries are written in Ordered order, so the file content does not depend on dictionary
        // order.
        LocalStorage.Write(
            new JsonArray(Ordered(updated).Select(folder => folder.Json).ToArray()), filePath);
        // The assignment comes after Write; if Write throws, memory still matches the last saved
        // file.
        folders = updated;
    }

    /// <summary>По времени добавления, старые первыми, затем по id.</summary>
    private static List<WorkspaceFolder> Ordered(Dictionary<string, WorkspaceFolder> folders) =>
        folders.Values
            .OrderBy(folder => folder.AddedAt)
            .ThenBy(folder => folder.WorkspaceId, StringComparer.Ordinal)
            .ToList();

    // id приходит от сервера и служит ключом записи.
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z")]
    private static partial Regex WorkspaceIdPattern();
}

/// <summary>
/// Путь к файлу от корня папки, как его передает сервер —
/// <c>["Sources", "Module.swift"]</c>.
/// </summary>
public sealed record WorkspacePath
{
    /// <summary>
    /// Each element is one path segment. The list is copied at construction, so changes to the
    /// source sequence do not show through.
    /// </summary>
    public IReadOnlyList<string> Components { get; }

    /// <summary>
    /// Пустой (без записей) — это сам корень папки.
    /// </summary>
    public WorkspacePath(IEnumerable<string> components)
    {
        Components = [.. components];
    }

    /// <summary>
    /// Joins segments with "/" whatever the platform, and the root gives an empty string.
    /// </summary>
    public string Relative => string.Join("/", Components);

    public bool IsRoot => Components.Count == 0;

    /// <summary>
    /// Compares segment by segment, because record equality would otherwise compare list references
    /// and treat two equal paths as different.
    /// </summary>
    public bool Equals(WorkspacePath? other) =>
        other is not null && Components.SequenceEqual(other.Components);

    /// <summary>
    /// Equal component lists always join to the same string, so the hash agrees with Equals.
    /// </summary>
    public override int GetHashCode() => Relative.GetHashCode(StringComparison.Ordinal);
}
