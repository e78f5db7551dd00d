/*
 * Backs a skills screen with view models. SkillsModel loads the user's skills, the folders used to
 * work out each skill's source, and the built-in catalog, then derives filtered lists and section
 * hints from Query, SourceFilter and StatusFilter. It tracks at most one opened card (Opened) and
 * one sheet (Sheet) or editor at a time. The upload, rename, delete and share sheets get callbacks
 * that close the sheet and either patch the loaded list in place or start a reload. Service
 * failures become a Failed Loadable, a notification, or an Error/Failure property, while
 * cancellations return without touching state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Screen-level model. Loading, filtering, card selection, enable toggles and sheet lifecycles all
/// read and write the same Skills list, so every change to it goes through the Skills setter.
/// </summary>
internal sealed class SkillsModel : Model
{
    public SkillsModel(CustomizationContext context) => Context = context;

    public CustomizationContext Context { get; }

    private SkillCatalog catalog;
    public SkillCatalog Catalog
    {
        get => catalog;
        set => Set(ref catalog, value);
    }

    private string query = "";
    public string Query
    {
        get => query;
        set => Set(ref query, value);
    }

    private SkillSource? sourceFilter;
    public SkillSource? SourceFilter
    {
        get => sourceFilter;
        set => Set(ref sourceFilter, value);
    }

    private SkillStatusFilter statusFilter;
    public SkillStatusFilter StatusFilter
    {
        get => statusFilter;
        set => Set(ref statusFilter, value);
    }

    private OpenedSkill opened;
    public OpenedSkill Opened
    {
        get => opened;
        set => Set(ref opened, value);
    }

    private SkillEditorModel editor;
    public SkillEditorModel Editor
    {
        get => editor;
        set => Set(ref editor, value);
    }

    private SkillsSheet sheet;
    public SkillsSheet Sheet
    {
        get => sheet;
        set => Set(ref sheet, value);
    }

    /// <summary>
    /// Starts empty, so SourceOf can classify skills before any folder list has loaded.
    /// </summary>
    private IReadOnlyList<SkillFolder> folders = [];

    private Loadable<IReadOnlyList<Skill>> skills;
    public Loadable<IReadOnlyList<Skill>> Skills
    {
        get => skills;
        private set => Set(ref skills, value);
    }

    private Loadable<IReadOnlyList<BuiltinSkill>> builtin;
    public Loadable<IReadOnlyList<BuiltinSkill>> Builtin
    {
        get => builtin;
        private set => Set(ref builtin, value);
    }

    public IReadOnlyList<SkillFolder> Folders
    {
        get => folders;
        private set => Set(ref folders, value);
    }

    /// <summary>
    /// Ids of skills whose enable/disable request is still in flight. A second toggle of the same
    /// id is ignored until the first finishes.
    /// </summary>
    private readonly HashSet<string> togglingIds = [];
    public IReadOnlySet<string> TogglingIds => togglingIds;

    private string UserId => Context.CurrentUserId;

    public bool CanCreate => Context.IsPermitted("skills.create");

    public SkillSource SourceOf(Skill skill) => skill.Source(UserId, Folders);

    public bool CanManage(Skill skill) => skill.CanManage(UserId);

    public bool ShowsUserSection => SourceFilter != SkillSource.BuiltIn;

    /// <summary>
    /// The built-in section appears only in the All catalog, and only when the source filter is
    /// unset or BuiltIn.
    /// </summary>
    public bool ShowsBuiltinSection => Catalog == SkillCatalog.All && SourceFilter is null or SkillSource.BuiltIn;

    /// <summary>
    /// A whitespace-only query does not count as filtering, because it is trimmed before the length
    /// check.
    /// </summary>
    public bool IsFiltered => Query.Trim().Length > 0 || SourceFilter.HasValue || StatusFilter != SkillStatusFilter.All;

    /// <summary>
    /// Before the first load, Value is null and the result is an empty list. Each skill must pass
    /// the query match, the source filter and the status filter.
    /// </summary>
    public IReadOnlyList<Skill> FilteredSkills => [..(Skills.Value ?? []).Where(skill =>
        Format.MatchesQuery(Query, [skill.Name, skill.DisplayName, skill.Description])
        && (SourceFilter is null || SourceFilter == SourceOf(skill))
        && MatchesStatus(skill.IsEnabled))];

    public IReadOnlyList<BuiltinSkill> FilteredBuiltin
    {
        get
        {
            // Built-ins whose name matches an installed skill exactly (ordinal comparison) are
            // hidden. Built-ins always count as enabled, so the Disabled status filter hides all
            // of them.
            var installed = (Skills.Value ?? []).Select(skill => skill.Name).ToHashSet(StringComparer.Ordinal);
            return [..(Builtin.Value ?? []).Where(skill => Format.MatchesQuery(Query, [skill.Name, skill.Description])
                && MatchesStatus(isEnabled: true)
                && !installed.Contains(skill.Name))];
        }
    }

    private bool MatchesStatus(bool isEnabled) => StatusFilter switch
    {
        SkillStatusFilter.Enabled => isEnabled,
        SkillStatusFilter.Disabled => !isEnabled,
        _ => true,
    };

    /// <summary>
    /// Distinguishes an empty library from a search with no matches. With 3 loaded skills and none
    /// matching, the second hint is shown. While not loaded, no hint is shown.
    /// </summary>
    public string UserSectionHint => Skills.Value is not { } list
        ? null
        : list.Count == 0
            ? "Пока нет скиллов"
            : FilteredSkills.Count == 0
                ? "Скиллы не найдены"
                : null;

    /// <summary>
    /// Until the catalog loads there is no hint. After that, the wording depends on whether a
    /// filter caused the empty result.
    /// </summary>
    public string BuiltinSectionHint => Builtin.Value is null || FilteredBuiltin.Count > 0
        ? null
        : IsFiltered ? "Встроенные скиллы не найдены" : "Пока нет встроенных скиллов";

    /// <summary>
    /// Loads only when both Loadables still report idle, so activating the screen again after a
    /// load, or during one, starts nothing.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (!Skills.IsIdle || !Builtin.IsIdle)
        {
            return;
        }
        await ReloadAsync();
    }

    public Task ReloadAsync() => Task.WhenAll(LoadSkillsAsync(), LoadBuiltinAsync());

    public async Task LoadSkillsAsync()
    {
        // A reload keeps the current list on screen. The Loading state is set only when nothing
        // has loaded yet.
        if (Skills.Value is null)
        {
            Skills = Loadable<IReadOnlyList<Skill>>.Loading;
        }
        var service = Context.Services.Skills;
        // The folder request starts before the list is awaited, so both calls run at the same
        // time.
        var loadingFolders = FoldersOrNothing(service);
        try
        {
            var list = await service.ListAsync();
            var feed = await loadingFolders;
            // A failed folder request yields null, and the previously loaded folders are kept.
            Folders = feed ?? Folders;
            Skills = Loadable<IReadOnlyList<Skill>>.Loaded(list);
        }
        catch (Exception error)
        {
            // FoldersOrNothing catches its own errors, so this await cannot throw. It only waits
            // for the folder call to settle before the failure is handled.
            await loadingFolders;
            // On cancellation the method returns without changing Skills.
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            Skills = Loadable<IReadOnlyList<Skill>>.Failed("Не удалось загрузить ваши скиллы.");
        }
    }

    /// <summary>
    /// Turns any folder-loading failure into null, so a folder error alone never fails the skill
    /// list.
    /// </summary>
    private static async Task<IReadOnlyList<SkillFolder>> FoldersOrNothing(ISkillsService service)
    {
        try
        {
            return await service.FoldersAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task LoadBuiltinAsync()
    {
        if (Builtin.Value is null)
        {
            Builtin = Loadable<IReadOnlyList<BuiltinSkill>>.Loading;
        }
        try
        {
            var list = await Context.Services.Skills.BuiltinAsync();
            Builtin = Loadable<IReadOnlyList<BuiltinSkill>>.Loaded(list);
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            Builtin = Loadable<IReadOnlyList<BuiltinSkill>>.Failed("Не удалось загрузить встроенные скиллы.");
        }
    }

    /// <summary>
    /// Patches one skill into the loaded list. If nothing is loaded or the id is absent, the list
    /// is left unchanged. Owner, access and folder fields that come back null from the service keep
    /// their previous values, so a partial update does not erase them.
    /// </summary>
    private void Replace(Skill skill)
    {
        if (Skills.Value is not { } current)
        {
            return;
        }
        var list = current.ToList();
        var index = list.FindIndex(item => item.Id == skill.Id);
        if (index < 0)
        {
            return;
        }
        list[index] = skill with
        {
            OwnerId = skill.OwnerId ?? list[index].OwnerId,
            OwnerName = skill.OwnerName ?? list[index].OwnerName,
            AccessLevel = skill.AccessLevel ?? list[index].AccessLevel,
            FolderId = skill.FolderId ?? list[index].FolderId,
        };
        Skills = Loadable<IReadOnlyList<Skill>>.Loaded(list);
    }

    /// <summary>
    /// Looks the skill up in the live list by id, so the card reflects updates made by Replace. It
    /// becomes null once the skill is removed.
    /// </summary>
    public Skill OpenedSkill => Opened is OpenedSkill.Installed installed
        ? (Skills.Value ?? []).FirstOrDefault(skill => skill.Id == installed.Id)
        : null;

    public BuiltinSkill OpenedBuiltin => Opened is OpenedSkill.Builtin chosen
        ? (Builtin.Value ?? []).FirstOrDefault(skill => skill.Name == chosen.Name)
        : null;

    public void Open(Skill skill) => Opened = new OpenedSkill.Installed(skill.Id);

    public void Open(BuiltinSkill skill) => Opened = new OpenedSkill.Builtin(skill.Name);

    public void CloseCard() => Opened = null;

    public Action<SkillChoice> OnAddToChat { get; set; }

    public bool CanAddToChat => OnAddToChat is not null;

    /// <summary>
    /// Skills that are not usable are ignored. The card is closed before the chat callback runs.
    /// </summary>
    public void AddToChat(Skill skill)
    {
        if (!skill.IsUsable)
        {
            return;
        }
        Opened = null;
        OnAddToChat?.Invoke(new SkillChoice(skill.Id, skill.Name, skill.Title, skill.Description));
    }

    public void AddToChat(BuiltinSkill skill)
    {
        Opened = null;
        // A built-in skill has no separate id or title, so its name fills all three fields.
        OnAddToChat?.Invoke(new SkillChoice(skill.Name, skill.Name, skill.Name, skill.Description));
    }

    public async Task SetEnabledAsync(Skill skill, bool isEnabled)
    {
        // Add returns false when the id is already toggling. Changed is then raised by hand,
        // because the set is mutated without a property setter.
        if (!togglingIds.Add(skill.Id))
        {
            return;
        }
        Changed();
        try
        {
            var updated = await Context.Services.Skills.UpdateAsync(skill.Id, isEnabled: isEnabled);
            Replace(updated);
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            Context.Notify(KitTone.Danger, SkillAccessRefusal.Message(error) ?? "Не удалось изменить статус скилла");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the id is always released and
            // views are refreshed.
            togglingIds.Remove(skill.Id);
            Changed();
        }
    }

    private bool isEnabling;
    public bool IsEnabling
    {
        get => isEnabling;
        private set => Set(ref isEnabling, value);
    }

    /// <summary>
    /// Uses its own single IsEnabling flag rather than togglingIds, so only one enable-from-card
    /// request can run at a time.
    /// </summary>
    public async Task EnableOpenedAsync()
    {
        if (OpenedSkill is not { } skill || IsEnabling)
        {
            return;
        }
        IsEnabling = true;
        try
        {
            var updated = await Context.Services.Skills.UpdateAsync(skill.Id, isEnabled: true);
            Replace(updated);
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            Context.Notify(KitTone.Danger, SkillAccessRefusal.Message(error) ?? "Не удалось включить скилл");
        }
        finally
        {
            IsEnabling = false;
        }
    }

    /// <summary>
    /// The upload sheet closes itself on success and triggers a full reload, because the new
    /// skill's data comes only from the service.
    /// </summary>
    public void StartUpload() =>
        Sheet = new SkillsSheet.Upload(new SkillUploadModel(
            Context,
            onUploaded: () =>
            {
                Sheet = null;
                // LoadSkillsAsync is handed to Detached.Run rather than awaited, because the
                // callback is a plain Action.
                Detached.Run(LoadSkillsAsync);
            },
            onOpenPlugins: () =>
            {
                Sheet = null;
                OnOpenPlugins();
            }));

    /// <summary>
    /// A rename patches the list in place through Replace instead of reloading it.
    /// </summary>
    public void StartRename(Skill skill) =>
        Sheet = new SkillsSheet.Rename(new SkillRenameModel(skill, Context, updated =>
        {
            Replace(updated);
            Sheet = null;
        }));

    /// <summary>
    /// Closes the card before showing the share sheet. The sheet's callback reloads the list, since
    /// sharing can change owner and access data.
    /// </summary>
    public void StartShare(Skill skill)
    {
        Opened = null;
        Sheet = new SkillsSheet.Share(ShareModel.Skill(skill, Context, () => Detached.Run(LoadSkillsAsync)));
    }

    public Action<string> OnSkillDeleted { get; set; }

    public void StartDelete(Skill skill) =>
        Sheet = new SkillsSheet.Delete(new SkillDeleteModel(skill, Context, () =>
        {
            // Closes the card only if it is showing the skill that was just deleted.
            if (Opened == (OpenedSkill)new OpenedSkill.Installed(skill.Id))
            {
                Opened = null;
            }
            Sheet = null;
            // The deleted skill is removed from the local list instead of reloading it.
            // OnSkillDeleted then receives the id.
            if (Skills.Value is { } current)
            {
                Skills = Loadable<IReadOnlyList<Skill>>.Loaded(
                [..current.Where(item => item.Id != skill.Id)]);
            }
            OnSkillDeleted?.Invoke(skill.Id);
        }));

    public void OpenEditor(Skill skill)
    {
        Opened = null;
        // The editor reloads the list through its callback, presumably after saving, rather than
        // patching a single skill.
        Editor = new SkillEditorModel(skill.Id, skill.Title, Context, () => Detached.Run(LoadSkillsAsync));
    }

    public Action OnOpenPlugins { get; set; } = () => { };

    /// <summary>
    /// With no editor open, then runs immediately. Otherwise Editor is cleared and then runs only
    /// when the editor's RequestLeave invokes the given callback.
    /// </summary>
    public void RequestCloseEditor(Action then = null)
    {
        if (Editor is not { } editor)
        {
            then?.Invoke();
            return;
        }
        editor.RequestLeave(() =>
        {
            Editor = null;
            then?.Invoke();
        });
    }
}

/// <summary>
/// Holds one selected file for upload. Any failure is kept in Failure so the sheet can show it and
/// offer to reupload or open plugins.
/// </summary>
internal sealed class SkillUploadModel(
    CustomizationContext context,
    Action onUploaded,
    Action onOpenPlugins = null) : Model
{
    private CustomizationContext context = context;
    private Action onUploaded = onUploaded;
    private Action onOpenPlugins = onOpenPlugins;

    private string fileName;
    public string FileName
    {
        get => fileName;
        private set => Set(ref fileName, value);
    }

    private SkillUploadFailure failure;
    public SkillUploadFailure Failure
    {
        get => failure;
        private set => Set(ref failure, value);
    }

    private bool isUploading;
    public bool IsUploading
    {
        get => isUploading;
        private set => Set(ref isUploading, value);
    }

    private byte[] data;
    public bool CanSubmit => data is not null && !IsUploading;

    /// <summary>
    /// Validates the name and byte length. On rejection the file data and name are cleared, so
    /// CanSubmit becomes false. Changed is raised because the data field has no setter.
    /// </summary>
    public void Select(string name, byte[] content)
    {
        var rejection = SkillUploadFailure.Validate(name, content.LongLength);
        data = rejection is null ? content : null;
        FileName = rejection is null ? name : null;
        Failure = rejection;
        Changed();
    }

    /// <summary>
    /// Used when reading the file fails before validation. The resulting failure offers neither a
    /// reupload nor plugins.
    /// </summary>
    public void SelectionFailed()
    {
        data = null;
        FileName = null;
        Failure = new SkillUploadFailure("Не удалось прочитать файл.", Reupload: false, OpenPlugins: false);
        Changed();
    }

    public void DismissFailure() => Failure = null;

    public void ResetForReupload()
    {
        data = null;
        FileName = null;
        Failure = null;
        Changed();
    }

    public void OpenPlugins() => onOpenPlugins?.Invoke();

    /// <summary>
    /// Needs a validated file and no upload already running. On success it notifies first, then
    /// hands control to onUploaded, which closes the sheet.
    /// </summary>
    public async Task SubmitAsync()
    {
        if (FileName is not { } file || data is not { } content || IsUploading)
        {
            return;
        }
        IsUploading = true;
        Failure = null;
        try
        {
            await context.Services.Skills.UploadAsync(file, content);
            context.Notify(KitTone.Success, "Скилл загружен");
            onUploaded();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }
            // FromError maps the service error into a failure that may offer a reupload or
            // plugins.
            Failure = SkillUploadFailure.FromError(error);
        }
        finally
        {
            IsUploading = false;
        }
    }
}

/// <summary>
/// Edits a skill's title. The updated skill from the service is passed to onRenamed for the caller
/// to apply.
/// </summary>
internal sealed class SkillRenameModel : Model
{
    public const string Hint =
        "Это название видно в списке и в чате. Чтобы вызвать скилл, напишите в чате «скилл <название>».";

    public SkillRenameModel(Skill skill, CustomizationContext context, Action<Skill> onRenamed)
    {
        this.context = context;
        this.onRenamed = onRenamed;
        title = skill.Title;
        Skill = skill;
    }

    private CustomizationContext context;
    private Action<Skill> onRenamed;

    public Skill Skill { get; }

    private string title;
    public string Title
    {
        get => title;
        set => Set(ref title, value);
    }

    private string error;
    public string Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    private bool isSaving;
    public bool IsSaving
    {
        get => isSaving;
        private set => Set(ref isSaving, value);
    }

    /// <summary>
    /// Requires a non-blank title that differs from the current one after trimming. For example, "
    /// Notes " against a current title of "Notes" trims to "Notes", so submitting is disabled.
    /// </summary>
    public bool CanSubmit => Title.Trim() is { Length: > 0 } trimmed && trimmed != Skill.Title && !IsSaving;

    public async Task SubmitAsync()
    {
        if (!CanSubmit)
        {
            return;
        }
        IsSaving = true;
        Error = null;
        try
        {
            var updated = await context.Services.Skills.UpdateAsync(Skill.Id, title: Title.Trim());
            onRenamed(updated);
        }
        catch (Exception problem)
        {
            if (ServiceErrors.IsCancellation(problem))
            {
                return;
            }
            Error = SkillAccessRefusal.Message(problem) ?? "Не удалось переименовать. Попробуйте ещё раз.";
        }
        finally
        {
            IsSaving = false;
        }
    }
}

/// <summary>
/// Deletion in two steps. A first attempt without deactivation may report dependents, and the user
/// then confirms a second, deactivating delete.
/// </summary>
internal sealed class SkillDeleteModel(
    Skill skill,
    CustomizationContext context,
    Action onDeleted,
    SkillDependents dependents = null) : Model
{
    private CustomizationContext context = context;
    private Action onDeleted = onDeleted;

    public Skill Skill { get; } = skill;

    private SkillDependents dependents = dependents;
    public SkillDependents Dependents
    {
        get => dependents;
        private set => Set(ref dependents, value);
    }

    private string error;
    public string Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    private bool isDeleting;
    public bool IsDeleting
    {
        get => isDeleting;
        private set => Set(ref isDeleting, value);
    }

    /// <summary>
    /// Once dependents are known, the confirm button's wording changes to the one used for the
    /// second step.
    /// </summary>
    public string ConfirmTitle => Dependents is not null ? "Удалить всё равно" : "Удалить";

    public async Task ConfirmAsync()
    {
        if (IsDeleting)
        {
            return;
        }
        IsDeleting = true;
        Error = null;
        try
        {
            // Deactivation is requested only after dependents have been found, which is the second
            // attempt.
            await context.Services.Skills.DeleteAsync(Skill.Id, deactivate: Dependents is not null);
            onDeleted();
        }
        catch (Exception problem)
        {
            if (ServiceErrors.IsCancellation(problem))
            {
                return;
            }
            // Only the first attempt can switch into the dependents step. If a deactivating delete
            // fails, that falls through to a plain error.
            if (Dependents is null && SkillDependents.FromError(problem) is { } found)
            {
                Dependents = found;
                return;
            }
            Error = SkillAccessRefusal.Message(problem) ?? "Не удалось удалить скилл";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}
