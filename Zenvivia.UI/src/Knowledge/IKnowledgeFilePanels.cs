using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

/// <summary>Системные окна выбора файлов, места сохранения и открытие файла приложением по умолчанию.</summary>
public interface IKnowledgeFilePanels
{
    Task<IReadOnlyList<LocalItem>> ChooseFilesAsync(IReadOnlyList<string> extensions);

    Task<LocalDestination?> ChooseDestinationAsync(string fileName);

    Task<bool> OpenAsync(string path);
}
