/*
 * A directory is either loading, loaded with its file tree, or failed with a message.
 */
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public abstract record DirectoryState
{
	public sealed record Loading : DirectoryState;

	public sealed record Loaded(FileTree Tree)
		: DirectoryState;

	public sealed record Failed(string Message)
		: DirectoryState;
}
