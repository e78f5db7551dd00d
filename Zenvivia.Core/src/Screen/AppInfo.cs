/*
 * Records describe programs and their windows on screen, and turn them into the JSON that the
 * model receives. AppInfo.Wire puts each window's own Wire object into its "windows" array and
 * writes the commands as plain strings. EveryProgram keeps the access level and the list of
 * installed programs, plus a fixed note for the model on how to start them.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>Окно, как его показываем человеку и модели.</summary>
/// <param name="Ref">Окно — номер, который орган дал ему в этом сеансе.</param>
/// <param name="Title">Заголовок окна.</param>
/// <param name="Size">Размер окна.</param>
/// <param name="IsFront">Это окно переднее в своей программе.</param>
public sealed record WindowInfo(
    WindowRef Ref,
    string Title,
    ScreenSize Size,
    bool IsFront = false,
    string ClosedBecause = null)
{
    /// <summary>Окно на экране так, как его показывают модели.</summary>
    internal JsonNode Wire
    {
        get
        {
            // Width and height go through ScreenMath.Rounded before they are written, so the model
            // gets the rounded values and not the raw size.
            var node = new JsonObject
            {
                ["window"] = Ref.Text,
                ["title"] = Title,
                ["width"] = ScreenMath.Rounded(Size.Width),
                ["height"] = ScreenMath.Rounded(Size.Height),
            };
            // The "front" key is written only when it is true, so a window that is not in front
            // has no such key at all instead of carrying false.
            if (IsFront)
            {
                node["front"] = true;
            }
            // The "closed" key appears only when a reason is set; the default null leaves it out
            // of the object.
            if (ClosedBecause is not null)
            {
                node["closed"] = ClosedBecause;
            }
            return node;
        }
    }
}

/// <summary>Программа на экране.</summary>
public sealed record AppInfo
{
    /// <summary>
    /// Both fields start as empty lists, so a record built without Commands or Windows still
    /// returns an empty list, and Wire writes empty arrays.
    /// </summary>
    private readonly ValueList<string> commands = ValueList.Create<string>([]);
    private readonly ValueList<WindowInfo> windows = ValueList.Create<WindowInfo>([]);

    public required string BundleId { get; init; }
    public required string Name { get; init; }
    public bool IsRunning { get; init; }
    public bool IsFrontmost { get; init; }
    /// <summary>Уровень доступа к программе.</summary>
    public ScreenAccessLevel Level { get; init; }

    public IReadOnlyList<string> Commands
    {
        get => commands;
        // The init accessor passes the given value through ValueList.From, so the record stores a
        // ValueList and not the caller's list type.
        init => commands = ValueList.From(value);
    }

    public IReadOnlyList<WindowInfo> Windows
    {
        get => windows;
        init => windows = ValueList.From(value);
    }

    /// <summary>Программа как её получает модель.</summary>
    internal JsonNode Wire => new JsonObject
    {
        ["bundle_id"] = BundleId,
        ["name"] = Name,
        ["running"] = IsRunning,
        ["frontmost"] = IsFrontmost,
        ["access"] = RawValues.RawValue(Level),
        ["commands"] = new JsonArray([.. Commands.Select(command => (JsonNode)command)]),
        ["windows"] = new JsonArray([.. Windows.Select(window => window.Wire)]),
    };
}

/// <summary>Доступ ко всем программам компьютера.</summary>
public sealed record EveryProgram
{
    /// <summary>
    /// The note tells the model that apps holds running programs and installed holds Start-menu
    /// programs, and that it must try activate by bundle_id before saying a program is missing.
    /// </summary>
    internal const string Note = /*lang=ru*/ "Человек разрешил все программы этого компьютера, кроме закрытых всегда. В apps — запущенные; программу из installed запусти командой activate по её bundle_id, после этого она появится в apps. В installed — программы из меню «Пуск»; если нужной там нет, это ещё не значит, что она не установлена: попробуй activate по её bundle_id, и только при отказе говори, что программы нет.";

    private readonly ValueList<InstalledApplication> installed = ValueList.Create<InstalledApplication>([]);

    /// <param name="level">Уровень доступа.</param>
    /// <param name="installed">Программы, установленные на компьютере.</param>
    public EveryProgram(ScreenAccessLevel level, IReadOnlyList<InstalledApplication> installed)
    {
        Level = level;
        // The constructor fills the field directly. An object initializer that sets Installed
        // afterwards goes through the init accessor and replaces this list.
        this.installed = ValueList.From(installed);
    }

    public ScreenAccessLevel Level { get; init; }

    public IReadOnlyList<InstalledApplication> Installed
    {
        get => installed;
        init => installed = ValueList.From(value);
    }
}
