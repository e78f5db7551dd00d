/*
 * Holds editable copies of workspace and project settings and turns them into patches. Each Patch
 * method compares the trimmed draft text and the selections with the stored entity, and leaves a
 * field null when it is unchanged. ServerChanged then checks, only for fields the patch sets,
 * whether the server copy moved away from the baseline the draft was taken from. ProjectRules
 * holds length limits and the upload-extension check. ProjectChatContext picks an execution mode
 * from which ids it carries.
 */
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

// MARK: Settings drafts

public sealed record WorkspaceSettingsDraft
{
   public string    Name         { get; init; } = "";
   public string    Description  { get; init; } = "";
   public string    RepoUrl      { get; init; } = "";
   public string    RepoBranch   { get; init; } = "";
   public string    Instructions { get; init; } = "";
   public IReadOnlyList<string> Toolsets
   {
      get => field;
      init => field = ValueList.From(value);
   } = ValueList.Create<string>();
   public IReadOnlyList<string> SkillIds
   {
      get => field;
      init => field = ValueList.From(value);
   } = ValueList.Create<string>();

   /// <summary>
   /// Takes a snapshot of the stored workspace. Keep that workspace as the baseline, because
   /// ServerChanged compares it later with the current server state.
   /// </summary>
   public static WorkspaceSettingsDraft From(Workspace workspace) => new()
   {
      Name = workspace.Name, Description = workspace.Description, RepoUrl = workspace.RepoUrl,
      RepoBranch = workspace.RepoBranch, Instructions = workspace.Instructions,
      Toolsets = workspace.Toolsets, SkillIds = workspace.SkillIds
   };

   /// <summary>
   /// Text is trimmed before the comparison, so padding alone is not an edit. For example, a Name
   /// of "  Alpha " against a stored "Alpha" gives null. A value that differs after trimming is
   /// sent already trimmed. Toolsets and SkillIds are sent whole when SameSet reports a difference.
   /// </summary>
   public WorkspacePatch Patch(Workspace workspace) => new()
   {
      Name = Name.Trim() != workspace.Name ? Name.Trim() : null,
      Description = Description.Trim() != workspace.Description ? Description.Trim() : null,
      RepoUrl = RepoUrl.Trim() != workspace.RepoUrl ? RepoUrl.Trim() : null,
      RepoBranch = RepoBranch.Trim() != workspace.RepoBranch ? RepoBranch.Trim() : null,
      Instructions = Instructions.Trim() != workspace.Instructions ? Instructions.Trim() : null,
      Toolsets = ResourceSelection.SameSet(Toolsets, workspace.Toolsets) ? null : Toolsets,
      SkillIds = ResourceSelection.SameSet(SkillIds, workspace.SkillIds) ? null : SkillIds
   };

   // A server push (another device) since the baseline counts as a conflict even if no local edit.
   public static bool ServerChanged(Workspace current, Workspace baseline, WorkspacePatch patch)
      => (patch.Name != null && current.Name != baseline.Name)
         || (patch.Description != null && current.Description != baseline.Description)
         || (patch.RepoUrl != null && current.RepoUrl != baseline.RepoUrl)
         || (patch.RepoBranch != null && current.RepoBranch != baseline.RepoBranch)
         || (patch.Instructions != null && current.Instructions != baseline.Instructions)
         || (patch.Toolsets != null && !ResourceSelection.SameSet(current.Toolsets, baseline.Toolsets))
         || (patch.SkillIds != null && !ResourceSelection.SameSet(current.SkillIds, baseline.SkillIds));
}

public sealed record ProjectSettingsDraft
{
   public string    Name         { get; init; } = "";
   public string    Description  { get; init; } = "";
   public string    Instructions { get; init; } = "";
   public bool      UsesMemory { get; init; } = true;
   public IReadOnlyList<string> KnowledgeIds
   {
      get => field;
      init => field = ValueList.From(value);
   } = ValueList.Create<string>();
   public bool      WebSearch { get; init; } = true;

   public static ProjectSettingsDraft From(Project project) => new()
   {
      Name = project.Name, Description = project.Description, Instructions = project.Instructions,
      UsesMemory = project.UsesMemory, KnowledgeIds = project.KnowledgeIds, WebSearch = project.WebSearch
   };

   /// <summary>
   /// Works the same way as the workspace patch. The two booleans are set only when they differ
   /// from the stored project.
   /// </summary>
   public ProjectPatch Patch(Project project)
   {
      // KnowledgeIds also counts as changed when the two list lengths differ, even if SameSet
      // treats the lists as equal. In that case the whole draft list is sent.
      return new ProjectPatch
      {
         Name = Name.Trim() != project.Name ? Name.Trim() : null,
         Description = Description.Trim() != project.Description ? Description.Trim() : null,
         Instructions = Instructions.Trim() != project.Instructions ? Instructions.Trim() : null,
         UsesMemory = UsesMemory != project.UsesMemory ? UsesMemory : null,
         KnowledgeIds = !ResourceSelection.SameSet(KnowledgeIds, project.KnowledgeIds)
                        || KnowledgeIds.Count != project.KnowledgeIds.Count ? KnowledgeIds : null,
         WebSearch = WebSearch != project.WebSearch ? WebSearch : null
      };
   }
}

// MARK: Project rules

public static class ProjectRules
{
   public const int NameLimit = 120;
   public const int DescriptionLimit = 1_000;
   public const int InstructionsLimit = 20_000;
   public const string InstructionsPrompt =
      "Что модель должна знать и как отвечать в этом проекте: роль, стиль, ограничения, важный контекст";

   public const int AccessBatchLimit = 500;

   public static IReadOnlyList<string> UploadExtensions { get; } =
   [
      "txt", "md", "csv", "json", "pdf", "doc", "docx", "xls", "xlsx", "pptx"
   ];
   /// <summary>
   /// Only the text after the last dot is checked, and it is lowercased first. So "Report.PDF"
   /// passes, and "archive.tar.gz" is judged by "gz" and fails.
   /// </summary>
   public static bool IsUploadable(string fileName)
   {
      var dot = fileName.LastIndexOf('.');
      // This rejects names with no dot, a leading dot such as ".env" (dot index 0), and a trailing
      // dot such as "notes.". In these cases no extension is left to match.
      if (dot <= 0 || dot == fileName.Length - 1) return false;
      return UploadExtensions.Contains(fileName[(dot + 1)..].ToLowerInvariant());
   }
}

// MARK: Device folder port

public sealed record DeviceFolders(
   Func<string?> RunnerId,
   Func<string, bool> HasFolder,
   Func<string, Task<string?>> Choose,
   Func<string, string, Task> Bind
);

// MARK: Chat context

public sealed record ProjectChatContext(string? ProjectId = null, string? WorkspaceId = null)
{
   /// <summary>
   /// Machine mode follows from WorkspaceId alone. It applies even when ProjectId is null. A
   /// project id without a workspace gives Chat.
   /// </summary>
   public ProjectExecutionMode ExecutionMode
      => WorkspaceId != null ? ProjectExecutionMode.Machine : ProjectExecutionMode.Chat;
}
