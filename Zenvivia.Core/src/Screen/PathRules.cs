namespace Zenvivia.Core.Screen;

/// <summary>Path checks for the file and folder arguments of a command.</summary>
internal static class PathRules
{
  /// <summary>
  /// Needs a drive or UNC root: "C:foo" and "\foo" are refused.
  /// </summary>
  public static bool IsFull(string path) => System.IO.Path.IsPathFullyQualified(path);

  /// <summary>The spelling the command carries and that the person is shown when asked about.</summary>
  public static string Standardized(string path)
  {
    string full;
    // A path GetFullPath rejects is returned as given.
    try { full = System.IO.Path.GetFullPath(path); }
    catch (System.Exception exception) when (exception is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException) { return path; }
    // The drive's or volume's own root spells itself with a separator it is not supposed to lose.
    var root = System.IO.Path.GetPathRoot(full) ?? "";
    return full.Length <= root.Length ? full : full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
  }
}
