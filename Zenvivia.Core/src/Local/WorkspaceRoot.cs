using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// A workspace root: the canonical path the model sees as its guest <c>/work</c>.
/// </summary>
internal sealed class WorkspaceRoot
{
    /// <summary>The single path the model ever names the folder by.</summary>
    public const string GuestPrefix = "/work";

    public string Path { get; }
    public IgnoreRules Ignore { get; }

    public WorkspaceRoot(string folderPath)
    {
        // A null result means the folder could not be resolved. The filesystem root is refused
        // because every path would then count as inside the workspace.
        var root = PathTools.RealPath(folderPath);
        if (root is null || PathTools.IsRoot(root))
        {
            throw new ActionException(ActionErrorCode.WorkspaceUnknown,
                "Папка рабочего пространства недоступна: её переместили или удалили.");
        }
        Path = root;
        Ignore = LoadIgnore(root);
    }

    private static IgnoreRules LoadIgnore(string root)
    {
        // Built once so that a non-regular file, a read fault and a bad encoding all raise the
        // same error.
        var unreadable = new ActionException(ActionErrorCode.PathInvalid,
            "Файл .zenviviaignore в папке не удалось прочитать, поэтому файлы папки недоступны.");
        try
        {
            var descriptor = Descriptor.Open(root);
            // With no ignore file, nothing is hidden.
            if (descriptor.Status(".zenviviaignore") is null)
            {
                return new IgnoreRules("");
            }
            using var read = descriptor.OpenRead(".zenviviaignore");
            // A directory or link named .zenviviaignore makes the whole folder unavailable, not
            // unfiltered.
            if (!read.IsRegularFile)
            {
                throw unreadable;
            }
            // At most 1,000,000 bytes are read.
            var bytes = read.ReadAll(1_000_000);
            // The decoder throws on invalid bytes, so a file that is not UTF-8 ends in the catch
            // below rather than being read with replacement characters.
            return new IgnoreRules(new UTF8Encoding(false, true).GetString(bytes));
        }
        catch (Exception error) when (error is FileFaultException or DecoderFallbackException)
        {
            throw unreadable;
        }
    }

    /// <summary>
    /// Turns anything the model wrote into a workspace path. Relative, absolute, or the guest's
    /// <c>/work</c> prefix all mean the same place. Hidden resolution raises pathInvalid when the path
    /// touches a name <c>.zenviviaignore</c> hides.
    /// </summary>
    public WorkspacePath Resolve(string raw, bool allowHidden = false)
    {
        // Names are checked before and after following links. A visible name pointing into a
        // hidden place is caught, and so is a hidden name pointing to a visible place.
        var lexical = LexicalNames(raw);
        var resolved = FollowingLinks(lexical);
        if (!allowHidden)
        {
            if (IsHidden(lexical) || IsHidden(resolved))
            {
                throw new ActionException(ActionErrorCode.PathInvalid,
                    $"Путь скрыт файлом .zenviviaignore: {string.Join("/", lexical)}.");
            }
        }
        return new WorkspacePath(resolved);
    }

    /// <summary>Whether a name, or any name on the way to it, is hidden by <c>.zenviviaignore</c>.</summary>
    public bool IsHidden(IReadOnlyList<string> names)
    {
        if (Ignore.IsEmpty || names.Count == 0)
        {
            return false;
        }
        bool isDirectory = false;
        try
        {
            // If the entry is missing or its status fails, isDirectory stays false, so rules that
            // match only directories do not apply.
            if (Descriptor.StatusOf(AbsolutePath(names)) is { } status)
            {
                isDirectory = status.IsDirectory;
            }
        }
        catch (FileFaultException)
        {
        }
        return Ignore.IsHidden(string.Join("/", names), isDirectory);
    }

    public string AbsolutePath(IReadOnlyList<string> names) => PathTools.Join(Path, names);

    public string AbsolutePath(WorkspacePath target) => AbsolutePath(target.Components);

    /// <summary>
    /// Splits the textual path into names, dropping a <c>/work</c> or workspace-root prefix and rejecting
    /// anything that escapes the root.
    /// </summary>
    private List<string> LexicalNames(string raw)
    {
        var windows = PathTools.WindowsStyle;
        var text = raw.Trim();
        if (text.Contains('\0'))
        {
            throw new ActionException(ActionErrorCode.PathInvalid, "В пути есть недопустимый символ.");
        }
        // Only "/work" or "/work/..." counts as the guest prefix. "/workfoo" is not stripped. For
        // example, "/work/a/b" becomes "/a/b".
        if (text == GuestPrefix || text.StartsWith(GuestPrefix + "/", StringComparison.Ordinal))
        {
            text = text[GuestPrefix.Length..];
        }
        else if (PathTools.IsRooted(text, windows))
        {
            // Separators are normalised before comparing with Path, so "C:/ws/a" matches a root of
            // "C:\ws".
            if (windows)
            {
                text = text.Replace('/', '\\');
            }
            if (!PathTools.IsInside(text, Path))
            {
                throw new ActionException(ActionErrorCode.PathInvalid,
                    $"Путь выходит за пределы папки: {raw}. Указывайте путь относительно папки.");
            }
            // The host root is cut off. For example, with Path "/home/u/ws", "/home/u/ws/src"
            // leaves "/src". Math.Min keeps the slice in range when the text is no longer than
            // Path.
            text = text[Math.Min(text.Length, Path.Length)..];
        }
        var names = PathTools.Names(text, windows).Where(name => name != ".").ToList();
        // ".." is refused anywhere, even where it would stay inside the root.
        if (names.Contains(".."))
        {
            throw new ActionException(ActionErrorCode.PathInvalid,
                $"Путь с «..» не принимается: {raw}. Указывайте путь относительно папки без подъёма вверх.");
        }
        if (windows && names.FirstOrDefault(WindowsNames.IsUnsafe) is { } unsafeName)
        {
            throw new ActionException(ActionErrorCode.PathInvalid,
                $"Имя «{unsafeName}» в пути не принимается: Windows понимает его не так, как оно написано. Назовите файл иначе.");
        }
        return names;
    }

    /// <summary>
    /// Follows symbolic links component by component, each time on the resulting path, and confirms it
    /// still lands inside the root.
    /// </summary>
    private List<string> FollowingLinks(List<string> names)
    {
        var windows = PathTools.WindowsStyle;
        var resolved = new List<string>();
        for (var index = 0; index < names.Count; index++)
        {
            var name = names[index];
            // Each step checks the path already rebuilt from earlier links, not the path as
            // written.
            var absolute = AbsolutePath([.. resolved, name]);
            EntryStatus? status;
            try
            {
                status = Descriptor.StatusOf(absolute);
            }
            catch (FileFaultException)
            {
                status = null;
            }
            if (status is null)
            {
                // Nothing here yet: the rest of the path is kept as written.
                var tail = new List<string>(resolved);
                tail.AddRange(names.Skip(index));
                return tail;
            }
            // On Windows every existing component goes through RealPath, not only entries reported
            // as symbolic links.
            if (!status.Value.IsSymbolicLink && !windows)
            {
                resolved.Add(name);
                continue;
            }
            // RealPath follows the chain to its end.
            string? target = PathTools.RealPath(absolute);
            // If a plain entry cannot be canonicalised, its name is kept. A link that cannot be
            // resolved is refused below.
            if (target is null && !status.Value.IsSymbolicLink)
            {
                resolved.Add(name);
                continue;
            }
            if (target is null || !PathTools.IsInside(target, Path))
            {
                throw new ActionException(ActionErrorCode.PathInvalid,
                    $"Путь ведёт по символической ссылке за пределы папки: {string.Join("/", names)}.");
            }
            // The rebuilt path restarts from the link's target inside the root, so later names are
            // joined onto the target.
            resolved = PathTools.Names(target[Math.Min(target.Length, Path.Length)..], windows).ToList();
        }
        return resolved;
    }

    /// <summary>The workspace root, traversed no-follow.</summary>
    public Descriptor OpenRoot()
    {
        try
        {
            return Descriptor.Open(Path);
        }
        catch (FileFaultException error)
        {
            throw new ActionException(ActionErrorCode.WorkspaceUnknown,
                $"Папка рабочего пространства недоступна: {error.Text}.");
        }
    }

    /// <summary>
    /// Traverses a directory, one no-follow <c>Directory</c> call per component, so a symbolic link
    /// anywhere raises there rather than being followed.
    /// </summary>
    public (Descriptor directory, List<IReadOnlyList<string>> created) OpenDirectory(
        IReadOnlyList<string> names, bool creatingMissing = false)
    {
        var root = OpenRoot();
        var parent = root;
        var created = new List<IReadOnlyList<string>>();
        for (int index = 0; index < names.Count; index++)
        {
            var name = names[index];
            IReadOnlyList<string> traversed = names.Take(index + 1).ToList();
            try
            {
                parent = parent.Directory(name);
            }
            catch (FileFaultException error)
            {
                // Only a missing component with creatingMissing set is created. Any other fault,
                // including a link, is reported.
                if (!creatingMissing || error.Fault != FileFault.NotFound)
                {
                    throw new ActionException(Failure(error, traversed, parent, name));
                }
                try
                {
                    parent.MakeDirectory(name);
                    // Created paths are recorded in order, from outermost to innermost.
                    created.Add(traversed);
                    parent = parent.Directory(name);
                }
                catch (FileFaultException inner)
                {
                    throw new ActionException(Failure(inner, traversed, parent, name));
                }
            }
        }
        return (parent, created);
    }

    /// <summary>Turns a guest fault into the action error the model should see.</summary>
    public ActionError Failure(FileFaultException error, IReadOnlyList<string> names,
        Descriptor directory, string name)
    {
        var path = string.Join("/", names);
        bool isLink = false;
        try
        {
            // The link check comes first, so a link is reported as pathInvalid whatever fault the
            // call raised.
            isLink = directory.Status(name) is { IsSymbolicLink: true };
        }
        catch (FileFaultException)
        {
        }
        if (isLink)
        {
            return new ActionError(ActionErrorCode.PathInvalid,
                $"Путь проходит через символическую ссылку: {path}.");
        }
        // NotDirectory is reported as NotFound, the same as a missing name.
        return error.Fault switch
        {
            FileFault.NotFound or FileFault.NotDirectory =>
                new ActionError(ActionErrorCode.NotFound, $"Нет такого файла или каталога: {path}."),
            FileFault.Link => new ActionError(ActionErrorCode.PathInvalid, $"Путь проходит через символическую ссылку: {path}."),
            FileFault.AccessDenied =>
                new ActionError(ActionErrorCode.Internal, $"Система не дала доступ к «{path}»: {error.Text}. Возможно, приложению не разрешён доступ к этой папке."),
            _ => new ActionError(ActionErrorCode.Internal, $"Не удалось открыть «{path}»: {error.Text}."),
        };
    }
}
