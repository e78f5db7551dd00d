namespace Zenvivia.Core.Chat;

/// The chat model the user picked last.
public interface IModelPreferenceStore
{
    /// <summary>
    /// Null means no model has been saved yet.
    /// </summary>
    string? Load();

    void Save(string modelId);
}
