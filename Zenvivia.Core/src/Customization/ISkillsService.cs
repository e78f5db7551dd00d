namespace Zenvivia.Core.Customization;

/// <summary>The user's skills: catalog, built-ins, folders, upload, edit, files and delete.</summary>
public interface ISkillsService
{
    Task<IReadOnlyList<Skill>> ListAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<BuiltinSkill>> BuiltinAsync(CancellationToken cancellation = default);

    Task<IReadOnlyList<SkillFolder>> FoldersAsync(CancellationToken cancellation = default);

    /// <summary>A SKILL.md or a .zip of the skill's folder.</summary>
    Task<Skill> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default);

    /// <summary>A null argument leaves that field as it is; <paramref name="title"/> is the display name.</summary>
    Task<Skill> UpdateAsync(string id, bool? isEnabled = null, string? title = null, CancellationToken cancellation = default);

    Task<SkillContent> ContentAsync(string id, CancellationToken cancellation = default);

    Task<Skill> SaveSourceAsync(string id, string markdown, CancellationToken cancellation = default);

    Task<string> FileTextAsync(string id, string path, CancellationToken cancellation = default);

    Task<byte[]> FileDataAsync(string id, string path, CancellationToken cancellation = default);

    /// <summary>The whole skill folder as a .zip.</summary>
    Task<byte[]> ArchiveAsync(string id, CancellationToken cancellation = default);

    /// <summary>Without <paramref name="deactivate"/> a skill that workflows use is refused with its dependents; with it those workflows lose the skill.</summary>
    Task DeleteAsync(string id, bool deactivate, CancellationToken cancellation = default);
}
