namespace Zenvivia.UI.Local;

/// <summary>Shows a folder in the system's file manager.</summary>
public interface IFolderRevealer
{
    void Reveal(string directory);
}
