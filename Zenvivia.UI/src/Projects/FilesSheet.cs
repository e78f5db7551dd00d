/*
 * Two sheet kinds; Id returns "new-file" for NewFile and "unsaved" for any other sheet.
 */
namespace Zenvivia.UI.Projects;

public abstract record FilesSheet
{
	public string Id
		=> this switch
		{
			NewFile     => "new-file",
			_           => "unsaved",
		};

	public sealed record NewFile
		: FilesSheet;

	public sealed record Unsaved(string Next)
		: FilesSheet;
}
