using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>Why a skill upload failed, and what the sheet offers next: upload a fixed file again,
/// or go to the plugins tab (a plugin archive is not a skill).</summary>
internal sealed record SkillUploadFailure(string Message, bool Reupload, bool OpenPlugins)
{
    public const long MaxBytes = 20L * 1024 * 1024;

    /// <summary>Checked before upload: a SKILL.md of at most 20 MB; null when the file will do.</summary>
    public static SkillUploadFailure? Validate(string name, long size) =>
        name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? new("Архив .zip загружается как плагин во вкладке «Плагины».", Reupload: false, OpenPlugins: true)
            : !name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                ? new("Выберите файл SKILL.md.", Reupload: false, OpenPlugins: false)
                : size > MaxBytes
                    ? new("Файл больше 20 МБ.", Reupload: false, OpenPlugins: false)
                    : null;

    /// <summary>The server's refusal: a plugin archive leads to the plugins tab; a SKILL.md it
    /// cannot read can be fixed and uploaded again.</summary>
    public static SkillUploadFailure FromError(Exception error)
    {
        var code = error.ServerError()?.Code;
        var message = error.ServerError()?.Message is { Length: > 0 } text ? text : error.UserMessage();
        return code switch
        {
            "skill_is_plugin" => new(message, Reupload: false, OpenPlugins: true),
            "skill_md_missing" or "skill_name_missing" or "skill_name_taken" => new(message, Reupload: true, OpenPlugins: false),
            _ => new(message, Reupload: false, OpenPlugins: false),
        };
    }
}
