namespace Zenvivia.UI.Local;

/// <summary>Asks the person for a folder; <see langword="null"/> when they chose none.</summary>
public interface IFolderPicker
{
    Task<string?> PickFolderAsync(string message);
}
