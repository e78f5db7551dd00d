/*
 * Finds installed applications by scanning folders for shortcuts, and sorts filesystem paths into
 * kinds. ApplicationFolders walks each root a few levels deep. It resolves every .lnk file through
 * a caller-supplied function and keeps targets ending in .exe, skipping uninstallers. It keys each
 * result by the lower-cased executable file name. One folder counter is shared across all roots,
 * so the total work stays bounded however many roots are given. PathKinds tells folders, missing
 * paths, launchable files and other files apart, using the extension only for files that exist.
 */
namespace Zenvivia.Core.Screen;

using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ApplicationFolders
{
    public const int Depth = 3;
    public const int FolderLimit = 2000;

    public static IReadOnlyList<InstalledApplication> Applications(
        IEnumerable<string> roots,
        System.Func<string, string?> targetOfShortcut,
        int depth = Depth,
        int folderLimit = FolderLimit)
    {
        // Keyed by bundle id, so a program reached through several shortcuts appears once. The
        // first shortcut found wins, in root order and then in ordinal name order.
        var found = new Dictionary<string, InstalledApplication>(System.StringComparer.Ordinal);
        // Counts folders across every root, so the folder limit applies to the whole scan and not
        // to each root separately.
        var visited = 0;
        foreach (var root in roots) Collect(root, depth, folderLimit, targetOfShortcut, ref visited, found);
        var applications = new List<InstalledApplication>();
        // The final list is ordered by display name, case-insensitively under the current culture.
        applications.AddRange(found.Values.OrderBy(
            application => application.Name,
            System.StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true)));
        return new Sequence<InstalledApplication>(applications);
    }

    public static string? BundleId(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return null;
        // Keeps only the text after the last slash or backslash. For example, "C:\Tools\App.EXE"
        // becomes "app.exe", and a path ending in a separator yields null.
        var separator = executablePath.LastIndexOfAny(new[] { '\\', '/' });
        var name = executablePath[(separator + 1)..].Trim();
        return name.Length == 0 ? null : name.ToLowerInvariant();
    }

    internal static bool IsMaintenance(string shortcutName, string bundleId)
    {
        var words = ScreenText.Words(shortcutName);
        // A shortcut counts as maintenance if its target looks like an installer or uninstaller,
        // such as "unins000.exe". It also counts if any word of the shortcut's name starts with
        // "uninstall" or one of the two Cyrillic prefixes.
        return bundleId.StartsWith("unins", System.StringComparison.Ordinal) ||
               bundleId is "msiexec.exe" or "uninstall.exe" ||
               words.Any(word => word.StartsWith("uninstall", System.StringComparison.Ordinal) ||
                                 word.StartsWith(ScreenText.Folded("удал"), System.StringComparison.Ordinal) ||
                                 word.StartsWith(ScreenText.Folded("деинстал"), System.StringComparison.Ordinal));
    }

    private static void Collect(
        string folder,
        int depth,
        int limit,
        System.Func<string, string?> targetOfShortcut,
        ref int visited,
        Dictionary<string, InstalledApplication> found)
    {
        // Once the limit is reached, later folders and roots are skipped silently. A folder that
        // cannot be read still uses up one visit.
        if (visited >= limit) return;
        visited++;
        List<FileSystemInfo> entries;
        try
        {
            // Entries are sorted ordinally so that the scan order, and which duplicate wins, does
            // not depend on filesystem enumeration order.
            entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().OrderBy(
                item => item.Name,
                System.StringComparer.Ordinal).ToList();
        }
        catch (System.Exception exception) when (exception is IOException or System.UnauthorizedAccessException or System.Security.SecurityException)
        {
            return;
        }
        var folders = new List<string>();
        foreach (var item in entries)
        {
            // Dot-named and hidden entries are ignored, whether they are files or folders.
            if (item.Name.StartsWith('.') || item.Attributes.HasFlag(System.IO.FileAttributes.Hidden)) continue;
            if (item is FileInfo file)
            {
                if (file.Extension.Equals(".lnk", System.StringComparison.OrdinalIgnoreCase))
                {
                    string? target;
                    // A resolver failure only drops that one shortcut. Out-of-memory still
                    // propagates.
                    try { target = targetOfShortcut(file.FullName); }
                    catch (System.Exception exception) when (exception is not System.OutOfMemoryException) { continue; }
                    var bundle = BundleId(target);
                    // The bundle id is already lower-cased, so an ordinal check also matches
                    // ".EXE".
                    if (bundle is not null && bundle.EndsWith(".exe", System.StringComparison.Ordinal))
                    {
                        var name = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                        if (!IsMaintenance(name, bundle)) found.TryAdd(bundle, new InstalledApplication(bundle, name));
                    }
                }
            }
            else if (depth > 0 && !item.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                // Subfolders are queued only while depth remains and never through reparse points,
                // so junctions and links cannot lead the walk into loops. With depth 3, a root and
                // three levels below it are listed.
                folders.Add(item.FullName);
            }
        }
        // Recursion runs after the whole folder has been read, so a folder's shortcuts are
        // collected before any of its subfolders are visited.
        foreach (var child in folders) Collect(child, depth - 1, limit, targetOfShortcut, ref visited, found);
    }
}

internal static class PathKinds
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so a file with no extension counts as
    /// a plain File.
    /// </summary>
    static readonly HashSet<string> Launchable = new(System.StringComparer.OrdinalIgnoreCase)
    { ".exe", ".com", ".bat", ".cmd", ".msi", ".msix", ".appx", ".lnk", ".url", ".scr", ".pif",
      ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".cpl", ".msc", ".reg",
      ".jar", ".appref-ms" };

    public static PathKind Of(string path)
    {
        try
        {
            // Folders are checked first, so a folder named like "x.exe" is still a Folder. Any IO,
            // access or path-format failure reports Missing.
            if (Directory.Exists(path)) return PathKind.Folder;
            return !File.Exists(path) ? PathKind.Missing :
                Launchable.Contains(Path.GetExtension(path)) ? PathKind.Launchable : PathKind.File;
        }
        catch (System.Exception exception) when (exception is IOException or System.UnauthorizedAccessException
            or System.ArgumentException or System.NotSupportedException)
        { return PathKind.Missing; }
    }
}
