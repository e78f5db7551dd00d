/*
 * Presents the on-screen programs section from a ScreenSettingsState snapshot that is replaced as
 * a whole, and turns presses into calls on a ScreenSettingsActions record. ScreenSettingsViewModel
 * reads every text, flag and list from the current State. The row models ScreenAppRowModel,
 * ScreenCandidateRowModel and ScreenLevelOption are rebuilt on each read, and their commands are
 * bound to one program id and level. For wires a page to a ScreenWorkModel: actions go to the
 * model, and the model's SettingsState changes are copied into State. The only state kept locally
 * is the adding flag and the stop key text.
 */
using System.ComponentModel;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Вариант уровня в переключателе: надпись, выбрано ли сейчас, и что делать по нажатию.
/// </summary>
public sealed class ScreenLevelOption
{
    /// <summary>
    /// Title is resolved once from the level here, so an option does not follow later changes.
    /// Instead, a new option is built each time the level lists are read.
    /// </summary>
    public ScreenLevelOption(ScreenAccessLevel level, bool isSelected, Action choose)
    {
        Level = level;
        Title = ScreenAccessLevels.Title(level);
        IsSelected = isSelected;
        ChooseCommand = new Command(choose);
    }

    public ScreenAccessLevel Level { get; }
    public string Title { get; }
    public bool IsSelected { get; }
    public Command ChooseCommand { get; }
}

/// <summary>Строка разрешённой программы: что прочитано с компьютера и что будет после выбора.</summary>
public sealed class ScreenAppRowModel
{
    /// <summary>
    /// Levels holds one option per ScreenAccessLevel value, in reverse declaration order, and marks
    /// the row's current level as selected. Each option and the remove command capture row.Id, so a
    /// press acts on this program's id.
    /// </summary>
    public ScreenAppRowModel(ScreenAppRow row, ScreenSettingsActions actions)
    {
        Row = row;
        Levels = Enum.GetValues<ScreenAccessLevel>().Reverse().Select(level =>
                new ScreenLevelOption(level, level == row.Level, () => actions.SetLevel!(row.Id, level)))
            .ToArray();
        RemoveCommand = new Command(() => actions.RemoveApp!(row.Id));
    }

    public ScreenAppRow Row { get; }
    public IReadOnlyList<ScreenLevelOption> Levels { get; }
    public Command RemoveCommand { get; }
    public string LevelHelp => $"Что ассистенту можно в программе «{Row.Name}»";
    public string RemoveHelp => $"Убрать программу «{Row.Name}» из списка";
}

/// <summary>Строка кандидата (запущенной, но ещё не разрешённой программы) с кнопкой ➕.</summary>
public sealed class ScreenCandidateRowModel
{
    /// <summary>
    /// The add command captures candidate.Id at construction, so it adds exactly the program shown
    /// in this row.
    /// </summary>
    public ScreenCandidateRowModel(ScreenAppCandidate candidate, ScreenSettingsActions actions)
    {
        Candidate = candidate;
        AddCommand = new Command(() => actions.AddApp!(candidate.Id));
    }

    public ScreenAppCandidate Candidate { get; }
    public Command AddCommand { get; }
    public string AddHelp => $"Добавить программу «{Candidate.Name}»";
}

/// <summary>
/// Раздел «Программы на экранах». Состояние приходит извне; здесь — только этот вид, его действия
/// и признак добавления программы.
/// </summary>
public sealed class ScreenSettingsViewModel : Observable
{
    /// <summary>
    /// When no actions are passed, a fresh ScreenSettingsActions is used, whose fields default to
    /// no-op stubs, so commands run without a handler. Both toggles send the opposite of the
    /// current State value. They can execute only while IsAvailable, that is, while State has no
    /// UnavailableReason.
    /// </summary>
    public ScreenSettingsViewModel(ScreenSettingsState state, ScreenSettingsActions? actions = null)
    {
        this.state = state;
        this.actions = actions ?? new ScreenSettingsActions();
        ToggleEnabledCommand = new Command(() => this.actions.SetEnabled!(!State.IsEnabled), () => IsAvailable);
        ToggleAllAppsCommand = new Command(() => this.actions.SetAllApps!(!State.AllowsAllApps), () => IsAvailable);
        DismissNoticeCommand = new Command(() => this.actions.DismissNotice!());
        // Requests a reread of windows and programs before opening the candidate list. The
        // refreshed candidates reach this page only when State is replaced, because CandidateRows
        // reads State.
        StartAddingCommand = new Command(() =>
        {
            this.actions.Refresh!();
            IsAdding = true;
        });
        DoneAddingCommand = new Command(() => { IsAdding = false; });
        ChooseCommand = new Command(() => this.actions.ChooseApp!());
    }

    public const string Title = "Управление программами";
    public const string AllAppsTitle = "Разрешить все программы";

    /// <summary>
    /// Раздел, связанный с моделью: действия уходят в модель, а смена её состояния передаётся сюда.
    /// Подписка держит раздел слабой ссылкой и снимается, когда раздел собран.
    /// </summary>
    public static ScreenSettingsViewModel For(ScreenWorkModel model)
    {
        // SetLevel swaps the argument order for the model. The two asynchronous model calls are
        // started and their tasks discarded, so the page does not wait for them.
        var page = new ScreenSettingsViewModel(model.SettingsState, new ScreenSettingsActions
        {
            SetEnabled = isOn => { _ = model.SetEnabledAsync(isOn); },
            SetAllApps = model.SetAllApps,
            SetAllAppsLevel = model.SetAllAppsLevel,
            SetLevel = (appId, level) => model.SetLevel(level, appId),
            RemoveApp = model.Remove,
            AddApp = model.AddCandidate,
            ChooseApp = () => { _ = model.ChooseApplicationAsync(); },
            Refresh = model.Refresh,
            DismissNotice = () => model.Notice = null,
        });
        // Through the handler, the model's event would otherwise keep the page alive. The weak
        // reference lets the page be collected, and the handler then removes itself on the next
        // event the model raises.
        var weak = new WeakReference<ScreenSettingsViewModel>(page);
        // Declared before it is assigned so the lambda can refer to itself when unsubscribing.
        PropertyChangedEventHandler? handler = null;
        handler = (_, change) =>
        {
            if (!weak.TryGetTarget(out var target))
            {
                model.PropertyChanged -= handler;
                return;
            }
            // Only a change of SettingsState is copied; other model property changes are ignored.
            if (change.PropertyName == nameof(ScreenWorkModel.SettingsState))
            {
                target.State = model.SettingsState;
            }
        };
        model.PropertyChanged += handler;
        return page;
    }

    readonly ScreenSettingsActions actions;
    ScreenSettingsState state;
    bool isAdding;
    string stopKeyTitle = "Ctrl+Alt+Shift+.";

    public Command ToggleEnabledCommand { get; }
    public Command ToggleAllAppsCommand { get; }
    public Command DismissNoticeCommand { get; }
    public Command StartAddingCommand { get; }
    public Command DoneAddingCommand { get; }
    public Command ChooseCommand { get; }

    public ScreenSettingsState State
    {
        get => state;
        // Replacing State raises PropertyChanged with an empty name, which by convention tells
        // bindings that every property may have changed, since nearly all properties here read
        // State. The toggle commands' CanExecute depends on IsAvailable, so it is refreshed
        // explicitly.
        set
        {
            state = value;
            Raise(string.Empty);
            ToggleEnabledCommand.RaiseCanExecuteChanged();
            ToggleAllAppsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Раскрыт список запущенных программ для добавления.</summary>
    public bool IsAdding
    {
        get => isAdding;
        set
        {
            // When Set reports no change, the dependent properties are not announced.
            if (!Set(ref isAdding, value))
            {
                return;
            }
            Raise(nameof(IsNotAdding));
            Raise(nameof(ShowsCandidates));
            Raise(nameof(ShowsAddButton));
        }
    }

    /// <summary>Текстовая запись сочетания остановки.</summary>
    public string StopKeyTitle
    {
        get => stopKeyTitle;
        set
        {
            // MasterDescription embeds this text, so it is announced again whenever the text
            // changes.
            if (Set(ref stopKeyTitle, value))
            {
                Raise(nameof(MasterDescription));
            }
        }
    }

    /// <summary>
    /// A non-null UnavailableReason makes the section unavailable, which also hides the details and
    /// disables both toggles.
    /// </summary>
    public bool IsAvailable => State.UnavailableReason is null;
    public bool IsUnavailable => !IsAvailable;
    public string UnavailableReason => State.UnavailableReason ?? "";

    public bool IsEnabled => State.IsEnabled;
    public bool ShowsDetails => IsAvailable;

    public string MasterDescription =>
        $"Ассистент видит окна программ из списка ниже и действует в них: " +
        $"нажимает кнопки, вводит текст. Вокруг окна видна рамка. Остановить его — кнопка у рамки или {StopKeyTitle}";

    public string EnabledValue => State.IsEnabled ? "включено" : "выключено";

    public bool HasNotice => !string.IsNullOrEmpty(State.Notice);
    public string Notice => State.Notice ?? "";

    public bool AllowsAllApps => State.AllowsAllApps;

    public string AllAppsDescription =>
        "Ассистент видит окна любой программы этого компьютера и действует в них, а не только программ из списка. " +
        "Системные настройки, менеджеры паролей, банки и терминалы закрыты и в этом случае.";

    /// <summary>Название уровня, общего для всех программ.</summary>
    public string AllAppsLevelTitle => ScreenAccessLevels.Title(State.AllAppsLevel);

    /// <summary>Три варианта уровня, общего для всех программ.</summary>
    public IReadOnlyList<ScreenLevelOption> AllAppsLevels =>
        new[] { ScreenAccessLevel.Act, ScreenAccessLevel.Ask, ScreenAccessLevel.View }
            .Select(level => new ScreenLevelOption(level, level == State.AllAppsLevel, () => actions.SetAllAppsLevel!(level)))
            .ToArray();

    /// <summary>Заголовок и описание списка: разрешённые программы или программы со своими правилами.</summary>
    public string ListTitle => State.AllowsAllApps ? "Программы со своими правилами" : "Разрешённые программы";
    public string ListDescription => State.AllowsAllApps
        ? "У программы из этого списка свой уровень, у остальных — общий. Системные настройки, менеджеры паролей, банки и терминалы закрыты всегда."
        : "Ассистент видит только эти программы. Системные настройки, менеджеры паролей, банки и терминалы закрыты всегда.";

    /// <summary>
    /// HasApps and HasNoApps are complementary. An empty list shows EmptyText, whose wording
    /// depends on whether all programs are allowed.
    /// </summary>
    public bool HasApps => State.Apps.Count > 0;
    public bool HasNoApps => State.Apps.Count == 0;
    public string EmptyText => State.AllowsAllApps
        ? "В списке пусто: у всех программ общий уровень."
        : "В списке пока пусто: ассистент не видит ни одного окна.";

    /// <summary>
    /// Row models are not cached: each read builds new ones with new commands from the current
    /// State.
    /// </summary>
    public IReadOnlyList<ScreenAppRowModel> AppRows =>
        State.Apps.Select(row => new ScreenAppRowModel(row, actions)).ToArray();

    public IReadOnlyList<ScreenCandidateRowModel> CandidateRows =>
        State.Candidates.Select(candidate => new ScreenCandidateRowModel(candidate, actions)).ToArray();

    public bool IsNotAdding => !IsAdding;
    /// <summary>
    /// While details are shown, the add button and the candidate list exclude each other, and both
    /// are hidden when the section is unavailable. Example: available with IsAdding true gives
    /// ShowsCandidates true and ShowsAddButton false.
    /// </summary>
    public bool ShowsAddButton => ShowsDetails && !IsAdding;
    public bool ShowsCandidates => ShowsDetails && IsAdding;
    public bool HasCandidates => State.Candidates.Count > 0;
    /// <summary>
    /// Count 0 shows the message that every running program is already listed; otherwise the prompt
    /// for a program missing here is shown.
    /// </summary>
    public string CandidatesFooter => State.Candidates.Count == 0
        ? "Все запущенные программы уже в списке."
        : "Нужной программы здесь нет?";
}
