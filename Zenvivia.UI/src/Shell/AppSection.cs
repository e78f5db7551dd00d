using Zenvivia.Core;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Shell;

/// <summary>One entry in the side rail: a feature of the product that the shell can open.</summary>
/// <param name="Id">
/// The feature's <c>feature_key</c>, so this id and the server's entitlements refer to the same thing.
/// </param>
/// <param name="Title">The small text shown beneath the icon.</param>
/// <param name="Icon">Which mark draws it.</param>
public sealed record AppSection(string Id, string Title, IconKind Icon)
{
    /// <summary>The conversation list — the shell's landing surface.</summary>
    public const string ChatsId = "chats";

    /// <summary>
    /// These ids must equal the strings matched in Available; an unmatched id falls to the default
    /// arm and ignores feature switches.
    /// </summary>
    public static AppSection Agents { get; } = new("agents", "Агенты", IconKind.Agents);
    public static AppSection Projects { get; } = new("projects", "Проекты", IconKind.Folder);
    public static AppSection Transcriber { get; } = new("transcriber", "Транскрибатор", IconKind.Waveform);
    public static AppSection Knowledge { get; } = new("knowledge", "Базы знаний", IconKind.Library);
    public static AppSection Customization { get; } = new("customization", "Кастомизация", IconKind.Brush);

    /// <summary>The administrative side of the product, and the only entry that checks the requester's role.</summary>
    public static AppSection ControlPanel { get; } = new("control-panel", "Панель управления", IconKind.Settings);

    /// <summary>
    /// Every entry the rail can show, before access is checked.
    /// </summary>
    public static IReadOnlyList<AppSection> All { get; } =
    [
        Agents, Projects, Transcriber, Knowledge, Customization, ControlPanel
    ];

    /// <returns>
    /// The entries that are actually available, in <see cref="All"/>'s order.
    /// </returns>
    /// <remarks>
    /// An entry is dropped when its screen is not implemented, when its feature key is explicitly switched off, or when
    /// the requester's role cannot use it. A key with no decision permits the entry; where an entry has several keys,
    /// the first of them that has a decision settles it.
    /// </remarks>
    public static IReadOnlyList<AppSection> Available(
        FeatureAccess access, string? role, IReadOnlySet<string> implemented)
    {
        // Keys are checked in order and the first with a decision wins: agents switched on with
        // neuroclaw off shows the entry; agents undecided with neuroclaw off hides it.
        bool Blocked(params string[] keys)
        {
            foreach (var key in keys)
                if (access.Features.TryGetValue(key, out var decision))
                    return !decision.Effective;

            // No key had a decision, so the entry is permitted.
            return false;
        }

        // Every entry must be implemented first, and Where keeps All's order. The control panel
        // ignores feature switches, and a null or any other role hides it.
        return [.. All.Where(section => implemented.Contains(section.Id) && section.Id switch
        {
            // Its screens sit on both `agents` and `neuroclaw`.
            "agents" => !Blocked("agents", "neuroclaw"),
            "transcriber" => !Blocked("transcriber"),
            "projects" or "knowledge" or "customization" => !Blocked(section.Id),

            // Open only to administrator roles.
            "control-panel" => role is "master_admin" or "super_admin",

            _ => true
        })];
    }
}

/// <summary>The button the back bar offers for the open section.</summary>
/// <param name="SectionTitle">The name of the section, which is what the button names.</param>
/// <param name="BackCommand">What pressing it does.</param>
public sealed record SectionBack(string SectionTitle, Command BackCommand)
{
    /// <summary>The hover wording: its direction and its keyboard shortcut.</summary>
    public string Tooltip => "Назад в «" + SectionTitle + "» (Ctrl+[)";

    /// <summary>The hover wording without the shortcut.</summary>
    public string AccessibleName => "Назад в «" + SectionTitle + "»";
}
