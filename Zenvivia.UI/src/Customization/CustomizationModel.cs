using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Customization;

// Модель экрана кастомизации: вкладки Скиллы / Workflow-сценарии /
// Интеграции / Плагины. Зависимости инжектируются (CustomizationServices).
// Разделы скиллов, сценариев, интеграций и плагинов вместе с их подэкранами
// живут в собственных моделях; здесь — общая инфраструктура: открытия,
// навигация и гейт несохранённых правок.
public sealed class CustomizationModel : Observable
{
    /// <summary>
    /// Integrations is the starting tab and also the fallback that ActiveTab uses when the Skills
    /// or Plugins tab is unavailable.
    /// </summary>
    private CustomizationTab tab = CustomizationTab.Integrations;

    public CustomizationModel(
        CustomizationServices services,
        FeatureAccess? access = null,
        FeatureFlags? flags = null,
        string? currentUserId = null)
        : this(new CustomizationContext(services, access, flags, currentUserId))
    {
    }

    /// <summary>Внутренний конструктор: разделы скиллов, сценариев, интеграций и плагинов
    /// делят контекст (сервисы, доступы, флаги), но живут в собственных моделях.</summary>
    internal CustomizationModel(CustomizationContext context)
    {
        Context = context;
        Skills = new SkillsModel(context);
        Workflows = new WorkflowsModel(context);
        Integrations = new IntegrationsModel(context);
        Plugins = new PluginsModel(context);
        // This uses Select, not Navigate: the leave gate is skipped and open subscreens stay as
        // they are. If plugins are not allowed, ActiveTab still resolves to Integrations.
        Skills.OnOpenPlugins = () => Select(CustomizationTab.Plugins);
        // Access, flags and the user id live in the shared context, and IsSkillsEnabled,
        // IsPluginsVisible and ActiveTab are derived from them. Any context change is therefore
        // raised with an empty name, so every binding re-reads.
        context.PropertyChanged += (_, _) => Raise("");
    }

    public CustomizationTab Tab
    {
        get => tab;
        set => Set(ref tab, value);
    }

    // Инжектируемый доступ и флаги (живут в контексте; сеттер меняет их на месте).
    public FeatureAccess Access
    {
        get => Context.Access;
        set => Context.Access = value;
    }

    public FeatureFlags Flags
    {
        get => Context.Flags;
        set => Context.Flags = value;
    }

    // Id текущего пользователя (живёт в контексте; сеттер меняет его на месте).
    public string? CurrentUserId
    {
        get => Context.CurrentUserId;
        set => Context.CurrentUserId = value;
    }

    // Колбэк «Добавить скилл в чат»: проброс во вкладку скиллов; null по умолчанию.
    public Action<SkillChoice>? OnAddSkillToChat
    {
        get => Skills.OnAddToChat;
        set => Skills.OnAddToChat = value;
    }

    // Колбэк удаления пользовательского скилла с id: проброс во вкладку скиллов;
    // null по умолчанию.
    public Action<string>? OnSkillDeleted
    {
        get => Skills.OnSkillDeleted;
        set => Skills.OnSkillDeleted = value;
    }

    // Открыть секцию «Триггеры» Агента: проброс во вкладку Workflow-сценариев.
    public Action<string, string>? OnOpenAgentTrigger
    {
        get => Workflows.OnOpenAgentTrigger;
        set => Workflows.OnOpenAgentTrigger = value;
    }

    // Контекст слоя: сервисы, доступы и флаги живут здесь.
    internal CustomizationContext Context { get; }

    // Отделы экрана: каждый сам грузит свой раздел и держит свои подэкраны.
    internal SkillsModel Skills { get; }
    internal WorkflowsModel Workflows { get; }
    internal IntegrationsModel Integrations { get; }
    internal PluginsModel Plugins { get; }

    public bool IsSkillsEnabled => Context.Flags.IsEnabled("user-skills");

    // Вкладка плагинов видна только при доступе к функции «plugins».
    public bool IsPluginsVisible => Context.IsFeatureAllowed("plugins");

    // Вкладка, которую экран реально показывает: скиллы выключены (флаг user-skills)
    // или плагины недоступны — фолбэк на Интеграции.
    internal CustomizationTab ActiveTab => Tab switch
    {
        CustomizationTab.Skills => IsSkillsEnabled ? Tab : CustomizationTab.Integrations,
        CustomizationTab.Plugins => IsPluginsVisible ? Tab : CustomizationTab.Integrations,
        _ => Tab,
    };

    // Несохранённые правки в любом подэкране — гейт ухода (RequestLeave):
    // сценарий и редактор скилла.
    public bool HasUnsavedChanges => (Workflows.HasUnsavedChanges)
        || Skills.Editor?.IsDirty == true;

    // Активация экрана (точка переключения вьюхи): активна текущая вкладка.
    public Task ActivateAsync() => ActivateTabAsync();

    public void Select(CustomizationTab next)
    {
        Tab = next;
        // This switches without the unsaved-changes gate. It activates ActiveTab, which can differ
        // from next when next is unavailable.
        Detached.Run(ActivateTabAsync);
    }

    // Переход на вкладку: несохранённые правки сначала проходят гейт ухода,
    // затем все подэкраны закрываются.
    internal void Navigate(CustomizationTab next, Action? open = null)
    {
        RequestLeave(() =>
        {
            // Subscreens are dropped only inside the gate callback. Dropping them earlier would
            // discard dirty edits without a prompt.
            Workflows.DropScenario();
            Skills.Editor = null;
            Skills.CloseCard();
            Integrations.CloseDetail();
            Plugins.CloseCard();
            Tab = next;
            // open runs after Tab is set and before activation, so whatever it selects on the new
            // tab is there when that tab loads.
            open?.Invoke();
            Detached.Run(ActivateTabAsync);
        });
    }

    // Открыть сценарий сразу на его карточке.
    public void OpenScenario(string id)
    {
        Tab = CustomizationTab.Workflows;
        Workflows.Open(id);
        Detached.Run(Workflows.ActivateAsync);
    }

    // Открыть установленный скилл: раскрывается при активации вкладки скиллов.
    public void OpenSkill(string id)
    {
        Tab = CustomizationTab.Skills;
        // Opened is set before activation so that activation can expand this skill.
        Skills.Opened = new OpenedSkill.Installed(id);
        Detached.Run(ActivateTabAsync);
    }

    /// <summary>
    /// Only one prompt is shown. A dirty scenario takes priority over a dirty skill editor. In
    /// either case the action is handed to that editor and is not run here. With nothing dirty, it
    /// runs immediately.
    /// </summary>
    public void RequestLeave(Action action)
    {
        if (Workflows.Scenario is { } editor && editor.IsDirty)
        {
            editor.RequestLeave(action);
            return;
        }

        if (Skills.Editor is { } skillEditor && skillEditor.IsDirty)
        {
            Skills.RequestCloseEditor(action);
            return;
        }

        action();
    }

    /// <summary>
    /// The discard arm is reached only for Plugins, because ActiveTab has already replaced an
    /// unavailable Skills or Plugins tab.
    /// </summary>
    internal Task ActivateTabAsync() => ActiveTab switch
    {
        CustomizationTab.Skills => Skills.ActivateAsync(),
        CustomizationTab.Workflows => Workflows.ActivateAsync(),
        CustomizationTab.Integrations => Integrations.ActivateAsync(),
        _ => Plugins.ActivateAsync(),
    };
}

// Сырые значения и заголовки вкладок экрана кастомизации.
public static class CustomizationTabs
{
    /// <summary>
    /// Raw values differ from the enum names (Workflows maps to "workflow-agents"). Any value not
    /// listed maps to "plugins".
    /// </summary>
    public static string RawValue(this CustomizationTab tab) => tab switch
    {
        CustomizationTab.Skills => "skills",
        CustomizationTab.Workflows => "workflow-agents",
        CustomizationTab.Integrations => "integrations",
        _ => "plugins",
    };

    public static string Title(this CustomizationTab tab) => tab switch
    {
        CustomizationTab.Skills => "Скиллы",
        CustomizationTab.Workflows => "Workflow-сценарии",
        CustomizationTab.Integrations => "Интеграции",
        _ => "Плагины",
    };
}

// Компактное меню уровня доступа — общее для скиллов, сценариев и MCP-клиентов:
// по умолчанию «Редактирование» и «Только чтение»; onSelect получает выбранный уровень.
internal static class LevelMenu
{
    public static MenuField Create(
        AccessLevel level,
        string label,
        Action<AccessLevel> onSelect,
        IReadOnlyList<(AccessLevel Level, string Title)>? titles = null)
    {
        // Callers can pass their own list; without one, the menu offers Edit first, then View.
        titles ??= new[]
        {
            (AccessLevel.Editor, AccessLevels.Title(AccessLevel.Editor)),
            (AccessLevel.Reader, AccessLevels.Title(AccessLevel.Reader)),
        };

        return new MenuField
        {
            Options = [.. titles.Select(item =>
                new MenuOption(item.Level.Raw(), item.Title))],
            Selection = level.Raw(),
            IsCompact = true,
            AccessibilityLabel = label,
            OnSelect = value =>
            {
                // Unparseable raw values are ignored, so onSelect only ever receives a valid
                // level.
                if (RawEnum.Parse<AccessLevel>(value) is { } chosen)
                {
                    onSelect(chosen);
                }
            },
        };
    }
}
