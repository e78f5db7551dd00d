using Zenvivia.Core.Projects;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Projects;

public sealed partial class ProjectScreenModel
{
    /// <summary>
    /// Uploads one picked file and attaches it to the project; a file of a type the project does not take is
    /// refused before anything is read.
    /// </summary>
    public async Task UploadAsync(PickedFile picked)
    {
        if (!ProjectRules.IsUploadable(picked.Name))
        {
            Hub.Show(new Notice($"«{picked.Name}»: такие файлы не загружаются. Подходят: "
                                + string.Join(", ", ProjectRules.UploadExtensions), StatusTone.Warning));
            return;
        }
        UploadsInFlight++;
        try
        {
            var bytes = await picked.Read();
            var uploaded = await Services.Files.UploadAsync(picked.Name, ContentType(picked.Name), bytes);
            var file = await Services.Projects.AttachFileAsync(ProjectId, uploaded.Id);
            if (Detail is not null)
            {
                Detail = Detail with
                {
                    Files = [.. Detail.Files.Where(item => item.Id != file.Id), file],
                };
            }
            Hub.Show(new Notice($"Файл «{file.Filename}» добавлен в проект"));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Hub.Show(new Notice(ProjectsFailures.FailureText(error, $"Не удалось загрузить «{picked.Name}»"), StatusTone.Danger));
        }
        finally
        {
            UploadsInFlight--;
        }
    }
}
