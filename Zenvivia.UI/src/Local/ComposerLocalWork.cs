using System.Collections.Generic;
using System.Linq;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Local;

/// The folder and the run mode of the composer: what the strip below it offers and what the two
/// menu buttons do about it.
public sealed class ComposerLocalWork : Observable
{
    public const string DefaultFolderTitle = "Папка по умолчанию";
    public const string ChooseFolderTitle = "Выбрать папку";
    public const string NoFolderTitle = "Без папки";
    public const string OtherFolderTitle = "Другая папка…";
    public const string ProjectMachineTitle = "Машина проекта";

    public const string FolderHelp =
        "Папка, с которой работает агент: менять файлы он может только в ней, читать — и за её пределами, кроме хранилищ ключей и паролей.";

    public static string DefaultFolderHelp(string path) =>
        "Команды и файлы ассистента — в папке " + path + ". Выберите другую папку, чтобы он работал в ней.";

    public const string ProjectMachineHelp =
        "Действия выполняются на машине, выбранной для этого чата.";

    public const string UnavailableHint =
        "Работа с папками на этом компьютере сейчас недоступна.";

    /// The context the two buttons read; <see cref="Nothing"/> until one is told.
    public static ComposerContext Nothing { get; } = new() { CanChangePlace = false };

    /// <summary>
    /// Nothing has CanChangePlace false, so no folder button or menu appears before a real context
    /// arrives.
    /// </summary>
    private ComposerContext context = Nothing;

    public ComposerContext Context
    {
        get => context;
        set
        {
            // Set returns false when the value is unchanged, so no notifications go out then.
            // Otherwise every property in Derived is raised, because each of them is computed from
            // context.
            if (!Set(ref context, value)) return;
            foreach (var property in Derived) Raise(property);
        }
    }

    /// Raised with each context a menu action chooses.
    public event System.Action<ComposerContext>? ContextChosen;

    /// Asked for from the strip's "Other folder" entry.
    public event System.Action<FullAccessOffer>? FullAccessRequested;

    /// Asked for from the strip's "Other folder" entry.
    public event System.Action? ChooseFolderRequested;

    /// What the strip after the attach button is: nothing, just the title of a fixed place,
    /// a faint unavailable entry, or the button with the menu.
    public FolderStripKind FolderKind
    {
        get
        {
            // A fixed place shows a title only when it has a folder name or is the cloud; any
            // other fixed place hides the strip.
            if (!context.CanChangePlace)
                return context.FolderName is not null || context.Place == ExecutionPlace.Cloud
                    ? FolderStripKind.Fixed
                    : FolderStripKind.Hidden;
            // Unavailable is checked before the folders, so known folders never make an
            // unavailable strip into a menu.
            if (!context.IsLocalWorkAvailable) return FolderStripKind.Unavailable;
            // Empty means neither a known folder nor a default folder, so the menu offers only
            // "Other folder".
            return context.Folders.Count > 0 || context.DefaultFolderPath is not null
                ? FolderStripKind.Choice
                : FolderStripKind.Empty;
        }
    }

    /// The folder the place is at, when it is one of the known folders.
    public ComposerContext.Folder? SelectedFolder => context.Place != ExecutionPlace.ThisComputer
        ? null
        : context.Folders.FirstOrDefault(folder => folder.Id == context.FolderId);

    public bool ShowsFolder => FolderKind != FolderStripKind.Hidden;

    public bool IsFolderFixed => FolderKind == FolderStripKind.Fixed;

    /// Whether the strip shows a folder button rather than a fixed title.
    public bool IsFolderButton =>
        FolderKind is FolderStripKind.Unavailable or FolderStripKind.Choice or FolderStripKind.Empty;

    /// The button with the chevron and the menu.
    public bool IsFolderChoice => FolderKind == FolderStripKind.Choice;

    public string FolderTitle => FolderKind switch
    {
        FolderStripKind.Fixed => context.FolderName ?? ProjectMachineTitle,
        FolderStripKind.Hidden => "",
        FolderStripKind.Choice => SelectedFolder?.Name
            // With no folder chosen, a default folder reads as the default, not as a prompt to pick one.
            ?? (context.DefaultFolderPath is null ? ChooseFolderTitle : DefaultFolderTitle),
        _ => ChooseFolderTitle,
    };

    /// The tooltip of the folder strip.
    public string FolderTip => FolderKind switch
    {
        FolderStripKind.Fixed => context.FolderName is null
            ? ProjectMachineHelp
            : context.FolderPath ?? FolderHelp,
        FolderStripKind.Unavailable => context.LocalWorkHint ?? UnavailableHint,
        FolderStripKind.Choice => SelectedFolder?.Path
            ?? (context.DefaultFolderPath is { } path
                ? DefaultFolderHelp(path)
                : FolderHelp),
        _ => FolderHelp,
    };

    /// <summary>
    /// A fixed place without a folder name is the cloud case, so it takes the cloud icon instead of
    /// the folder outline.
    /// </summary>
    public string FolderIconData => FolderKind == FolderStripKind.Fixed && context.FolderName is null
        ? ExecutionPlaces.IconData(ExecutionPlace.Cloud)
        : "M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2z";

    /// The button sits dim while the default folder is in use.
    public bool IsFolderQuiet => FolderKind == FolderStripKind.Choice
        && SelectedFolder is null && context.DefaultFolderPath is not null;

    public bool IsFolderFaint => FolderKind == FolderStripKind.Unavailable;

    /// The rows under the folder — the folders to choose from, dropping back to no folder when
    /// one is chosen, and the escape hatch to pick any other.
    public IReadOnlyList<StripMenuEntry> FolderMenu
    {
        get
        {
            var selected = SelectedFolder;
            var entries = new List<StripMenuEntry>();
            foreach (var folder in context.Folders)
                entries.Add(new StripMenuEntry(
                    folder.Name + " — " + folder.Path,
                    () => ChooseFolder(folder),
                    IsChecked: folder.Id == selected?.Id));
            // "No folder" is offered only when a folder is selected, since there is nothing to
            // drop otherwise.
            if (selected is not null)
            {
                entries.Add(StripMenuEntry.Separator);
                entries.Add(new StripMenuEntry(NoFolderTitle, DropFolder));
            }
            // The separator keeps the folder rows apart from "Other folder". With no folders, that
            // entry stands alone.
            if (context.Folders.Count > 0)
                entries.Add(StripMenuEntry.Separator);
            entries.Add(new StripMenuEntry(OtherFolderTitle, RequestFolder));
            return entries;
        }
    }

    /// The chat's run mode, shown once the chat has a commands folder.
    public bool ShowsMode => context.CommandsFolderId is not null;

    public string ModeTitle => PermissionModes.Title(context.Mode);

    public string ModeTip => PermissionModes.Summary(context.Mode);

    public string ModeIconData => PermissionModes.IconData(context.Mode);

    public bool IsModeWarning => PermissionModes.Tint(context.Mode) == ModeTint.Warning;

    public bool IsModeDanger => PermissionModes.Tint(context.Mode) == ModeTint.Danger;

    /// Each available mode, the current one marked.
    public IReadOnlyList<StripMenuEntry> ModeMenu => [.. context.AvailableModes
        .Select(mode => new StripMenuEntry(
            PermissionModes.Title(mode),
            () => ChooseMode(mode),
            IsChecked: mode == context.Mode,
            IconData: PermissionModes.IconData(mode)))];

    /// <summary>
    /// The place moves to ThisComputer as well, since otherwise SelectedFolder would ignore the new
    /// FolderId.
    /// </summary>
    public void ChooseFolder(ComposerContext.Folder folder) => Choose(context with
    {
        FolderId = folder.Id,
        Place = ExecutionPlace.ThisComputer,
    });

    /// <summary>
    /// FolderId is kept. SelectedFolder still reports null, because it only looks at folders while
    /// the place is ThisComputer.
    /// </summary>
    public void DropFolder() => Choose(context with { Place = ExecutionPlace.Conversation });

    public void RequestFolder() => ChooseFolderRequested?.Invoke();

    public void ChooseMode(PermissionMode mode)
    {
        // Turning full access on asks for the user's agreement first; agreeing proceeds to the choice.
        if (mode == PermissionMode.Full && context.Mode != PermissionMode.Full)
            FullAccessRequested?.Invoke(new FullAccessOffer(
                IsDefault: context.CommandsFolderId == ComposerContext.DefaultFolderId,
                () => Choose(context with { Mode = PermissionMode.Full })));
        else
            Choose(context with { Mode = mode });
    }

    /// <summary>
    /// Context is assigned before the event, so handlers already read the new state. ContextChosen
    /// is raised even when the chosen context equals the current one.
    /// </summary>
    private void Choose(ComposerContext chosen)
    {
        Context = chosen;
        ContextChosen?.Invoke(chosen);
    }

    /// <summary>
    /// Must name every property computed from context. A property left out here keeps showing its
    /// old value after Context changes.
    /// </summary>
    private static readonly string[] Derived =
    [
        nameof(FolderKind),
        nameof(ShowsFolder), nameof(IsFolderFixed), nameof(IsFolderButton),
        nameof(IsFolderChoice), nameof(FolderTitle),
        nameof(FolderTip), nameof(FolderIconData), nameof(IsFolderQuiet),
        nameof(IsFolderFaint), nameof(SelectedFolder), nameof(FolderMenu),
        nameof(ShowsMode), nameof(ModeMenu),
        nameof(ModeTitle), nameof(ModeTip), nameof(ModeIconData),
        nameof(IsModeWarning), nameof(IsModeDanger),
    ];
}
