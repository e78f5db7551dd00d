/*
 * Turns each answer to a screen command into the JSON object the model receives. The answer kind
 * is one of five nested records, each wrapping a result object, and Wire switches over that kind
 * to build the matching object. Every branch sets "ok" to true and tags the object with "content"
 * set to ScreenData. Describe and Snapshot add their keys to the node from Window.Fields, so the
 * window's own fields travel with the answer. A small record pairing a command parameter's name
 * with its kind closes the file.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// An answer to a <c>screen</c> command, in the form the model receives it.
/// </summary>
public abstract record ScreenResult
{
    /// <summary>Marks every answer as screen content.</summary>
    public const string ScreenData = "screen_data";

    /// <summary>
    /// Because the constructor is private, only types nested inside ScreenResult can derive from
    /// it. This keeps the cases handled by Wire to the nested records declared below.
    /// </summary>
    private ScreenResult()
    {
    }

    /// <summary>The answer as sent to the model.</summary>
    public JsonNode Wire
    {
        // Each read builds the object again from the wrapped result, so the output reflects that
        // result's state at the moment of reading.
        get
        {
            switch (this)
            {
                // Each app is serialized through its own Wire, and permissions likewise. The
                // control value is written via RawValues.RawValue. commands_help is a fixed text
                // of usage instructions for window placement, screenshots, drawing and dragging,
                // sent with every Apps answer.
                case Apps(var apps):
                {
                    var wire = new JsonObject
                    {
                        ["ok"] = true,
                        ["apps"] = new JsonArray(apps.Apps.Select(app => app.Wire).ToArray()),
                        ["permissions"] = apps.Permissions.Wire,
                        ["control"] = RawValues.RawValue(apps.Control),
                        ["truncated"] = apps.Truncated,
                        ["content"] = ScreenData,
                        ["commands_help"] = "place_window(window, place) ставит окно на экране: place — left, right, top, bottom (половина экрана), full (весь экран) или center. screenshot(windows) снимает окна одной картинкой: windows — ссылки на окна через запятую (w101,w102), на картинке они стоят рядом в этом порядке, двигать окна для этого не нужно; картинка сохраняется на компьютере и загружается в чат. Вкладки одного окна на один снимок не попадают: чтобы снять две страницы рядом, открой каждую в своём окне (new_window) и сними оба окна одной командой screenshot. join_screenshots(files) соединяет уже сделанные снимки: files — имена их файлов через запятую, результат тоже загружается в чат; склеивать снимки командой оболочки не нужно — такой файл в чат не попадёт. new_window(url) у браузера открывает адрес в новом окне, open_url — в новой вкладке. draw(window, path) рисует мышью в окне весь рисунок одним действием: path — линии в записи пути SVG (M x y L x y C x1 y1 x2 y2 x y Q x1 y1 x y Z), координаты — в точках от левого верхнего угла окна; каждая часть от M до следующей M — одна линия с нажатой кнопкой. Сначала выбери инструмент (кисть) и один раз посмотри окно; между линиями смотреть окно не нужно. Перетаскивание мышью (screen_pointer, kind drag) может заканчиваться за пределами окна — в другом окне или на рабочем столе: to_x и to_y считаются от левого верхнего угла того же окна и могут быть отрицательными или больше его размера.",
                    };
                    // The property pattern binds only when EveryProgram is non-null. When it is
                    // null, none of the all_programs, all_programs_access, note or installed keys
                    // appear at all, rather than appearing as JSON null.
                    if (apps.EveryProgram is { } everyProgram)
                    {
                        wire["all_programs"] = true;
                        wire["all_programs_access"] = RawValues.RawValue(everyProgram.Level);
                        wire["note"] = "Человек разрешил все программы этого компьютера, кроме закрытых всегда. В apps — запущенные; программу из installed запусти командой activate по её bundle_id, после этого она появится в apps. В installed — программы из меню «Пуск»; если нужной там нет, это ещё не значит, что она не установлена: попробуй activate по её bundle_id, и только при отказе говори, что программы нет.";
                        // The explicit JsonNode return type on the lambda makes ToArray yield
                        // JsonNode[], which the JsonArray constructor takes. Each installed entry
                        // keeps only its bundle_id and name.
                        wire["installed"] = new JsonArray(everyProgram.Installed.Select(JsonNode (app) => new JsonObject
                        {
                            ["bundle_id"] = app.BundleId,
                            ["name"] = app.Name,
                        }).ToArray());
                    }
                    return wire;
                }

                case Describe(var describe):
                {
                    var wire = describe.Window.Fields;
                    wire["ok"] = true;
                    wire["scope"] = RawValues.RawValue(describe.Scope);
                    wire["outline"] = describe.Outline;
                    wire["shown"] = describe.Shown;
                    wire["total"] = describe.Total;
                    wire["truncated"] = describe.Truncated;
                    // The note key is added only when a note exists, so an answer without one
                    // omits the key instead of sending null.
                    if (describe.Note != null) wire["note"] = describe.Note;
                    wire["content"] = ScreenData;
                    return wire;
                }

                case Snapshot(var snapshot):
                {
                    var wire = snapshot.Window.Fields;
                    wire["ok"] = true;
                    // Keeps three decimals of the scale. The value is multiplied by 1000, passed
                    // through ScreenMath.Rounded, then divided by 1000; if Rounded rounds to
                    // nearest, 0.66667 becomes 666.67, then 667, then 0.667.
                    wire["scale"] = ScreenMath.Rounded(snapshot.Scale * 1000.0) / 1000.0;
                    // The image is optional. When present, its bytes are sent base64-encoded
                    // together with the mime type and pixel width and height.
                    if (snapshot.Image is { } image)
                    {
                        wire["image"] = new JsonObject
                        {
                            ["mime"] = image.Mime,
                            ["data_b64"] = Convert.ToBase64String(image.Data),
                            ["width"] = image.PixelSize.Width,
                            ["height"] = image.PixelSize.Height,
                        };
                    }
                    // Builds one line of text per snapshot line: the box from ScreenJson.Box, a
                    // space, then the text from ScreenText.Quoted with 400 as its second argument.
                    // Lines are joined with "\n", and text_lines reports how many there were.
                    wire["text"] = string.Join("\n", snapshot.Lines.Select(
                        line => ScreenJson.Box(line.Box) + " " + ScreenText.Quoted(line.Text, 400)));
                    wire["text_lines"] = snapshot.Lines.Count;
                    wire["truncated"] = snapshot.Truncated;
                    wire["content"] = ScreenData;
                    return wire;
                }

                case Acted(var acted):
                {
                    // after collects only the non-null values among element, focused and title, so
                    // it is an empty object when none of them is set.
                    var after = new JsonObject();
                    if (acted.Element != null) after["element"] = acted.Element;
                    if (acted.Focused != null) after["focused"] = acted.Focused;
                    if (acted.WindowTitle != null) after["title"] = acted.WindowTitle;
                    var wire = new JsonObject
                    {
                        ["ok"] = true,
                        ["done"] = acted.Done,
                        ["rung"] = acted.Rung,
                        ["after"] = after,
                        ["content"] = ScreenData,
                    };
                    if (acted.Note != null) wire["note"] = acted.Note;
                    return wire;
                }

                // Unlike Acted, whose rung comes from the result, a Command answer always reports
                // rung 1.
                case Command(var command):
                    return new JsonObject
                    {
                        ["ok"] = true,
                        ["app"] = command.BundleId,
                        ["command"] = command.Name,
                        ["rung"] = 1,
                        ["output"] = command.Output,
                        ["truncated"] = command.Truncated,
                        ["content"] = ScreenData,
                    };

                // Reached only by a ScreenResult that matches none of the five cases above; it
                // throws instead of sending a partial answer.
                default:
                    throw new InvalidOperationException("Неизвестный вид ответа.");
            }
        }
    }

    /// <summary>The running and installed programs.</summary>
    public sealed record Apps(AppsResult Result) : ScreenResult;

    /// <summary>The outline of a window.</summary>
    public sealed record Describe(DescribeResult Result) : ScreenResult;

    /// <summary>A picture of a window with its text lines.</summary>
    public sealed record Snapshot(SnapshotResult Result) : ScreenResult;

    /// <summary>The outcome of an action in a window.</summary>
    public sealed record Acted(ActionResult Result) : ScreenResult;

    /// <summary>The output of a program's own command.</summary>
    public sealed record Command(CommandResult Result) : ScreenResult;
}

/// <summary>
/// Pairs a command parameter's name with its kind.
/// </summary>
public sealed record AppCommandParameter(string Name, AppCommandParameterKind Kind);
