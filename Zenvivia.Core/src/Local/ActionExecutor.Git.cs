namespace Zenvivia.Core.Local;

internal sealed partial class ActionExecutor
{
    /// <summary>Whether the folder is itself a git repository (<c>.git</c> as a directory, or a file for a worktree); no link is followed.</summary>
    private static bool HasGitDirectory(WorkspaceRoot root)
    {
        try
        {
            return root.OpenRoot().Status(".git") is { IsDirectory: true } or { IsRegularFile: true };
        }
        catch (Exception error) when (error is FileFaultException or ActionException)
        {
            return false;
        }
    }
}
