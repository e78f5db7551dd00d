/*
 * Decides which commands each program on the screen is offered, and turns a model's named string
 * arguments into the checked, standardized list a command runs with. The program is identified by
 * its lowercase executable name: Commands always offers the Universal set, adds the Script-backed
 * Explorer or browser commands by that name, and NeedsAutomation reports whether any offered
 * command is a Script. ArgumentsAsync then validates one chosen command's parameters in
 * declaration order, calling back through pathKind to learn whether a path exists. Any rejected
 * argument raises a ScreenError whose message, in Russian, names the parameter.
 */
using System.Linq;

namespace Zenvivia.Core.Screen;

/// <summary>Commands offered to the model for the programs on the screen, and the checks of their arguments.</summary>
public static class AppCommandCatalog
{
  /// <summary>
  /// Compared against the lowercased name, so it must stay lowercase to match.
  /// </summary>
  public const string Explorer = "explorer.exe";

  /// <summary>
  /// Guidance for the model on place_window, screenshot, join_screenshots, new_window, draw and
  /// drag-style pointer moves.
  /// </summary>
  public const string Help =
    "place_window(window, place) ставит окно на экране: place — left, right, top, bottom (половина экрана), full (весь экран) или center. screenshot(windows) снимает окна одной картинкой: windows — ссылки на окна через запятую (w101,w102), на картинке они стоят рядом в этом порядке, двигать окна для этого не нужно; картинка сохраняется на компьютере и загружается в чат. Вкладки одного окна на один снимок не попадают: чтобы снять две страницы рядом, открой каждую в своём окне (new_window) и сними оба окна одной командой screenshot. join_screenshots(files) соединяет уже сделанные снимки: files — имена их файлов через запятую, результат тоже загружается в чат; склеивать снимки командой оболочки не нужно — такой файл в чат не попадёт. new_window(url) у браузера открывает адрес в новом окне, open_url — в новой вкладке. draw(window, path) рисует мышью в окне весь рисунок одним действием: path — линии в записи пути SVG (M x y L x y C x1 y1 x2 y2 x y Q x1 y1 x y Z), координаты — в точках от левого верхнего угла окна; каждая часть от M до следующей M — одна линия с нажатой кнопкой. Сначала выбери инструмент (кисть) и один раз посмотри окно; между линиями смотреть окно не нужно. Перетаскивание мышью (screen_pointer, kind drag) может заканчиваться за пределами окна — в другом окне или на рабочем столе: to_x и to_y считаются от левого верхнего угла того же окна и могут быть отрицательными или больше его размера.";

  /// <summary>
  /// Counts both Chromium and OtherBrowsers names as browsers, and null as none.
  /// </summary>
  internal static bool IsBrowser(string bundleId)
  {
    if (bundleId == null) return false;
    var identifier = bundleId.ToLowerInvariant();
    return Chromium.Contains(identifier) || OtherBrowsers.Contains(identifier);
  }

  /// <summary>
  /// Only explorer.exe and the Chromium names gain extra commands; the OtherBrowsers names still
  /// get just Universal.
  /// </summary>
  public static System.Collections.Generic.IReadOnlyList<AppCommand> Commands(string bundleId)
  {
    var identifier = bundleId.ToLowerInvariant();
    if (identifier == Explorer) return [.. Universal, .. ExplorerCommands];
    if (Chromium.Contains(identifier)) return [.. Universal, .. BrowserCommands];
    return Universal;
  }

  /// <summary>
  /// True exactly for explorer.exe and the Chromium names, since only their extra commands use
  /// Script implementations.
  /// </summary>
  public static bool NeedsAutomation(string bundleId) => Commands(bundleId).Any(command => command.Implementation is AppCommandImplementation.Script);

  /// <summary>What a named command is, among the ones offered to the programme this question is about.</summary>
  public static AppCommand? Command(string name, string bundleId) => Commands(bundleId).FirstOrDefault(command => command.Name == name);

  /// <summary>
  /// Returns one string per declared parameter, in the command's own order, each in the form the
  /// command runs with; windowLimit caps both the Windows and ScreenshotFiles lists.
  /// </summary>
  internal static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> ArgumentsAsync(AppCommand command, System.Collections.Generic.IReadOnlyDictionary<string, string> parameters, string home, System.Func<string, System.Threading.Tasks.Task<PathKind>> pathKind, int? windowLimit = null)
  {
    var limitOfWindows = windowLimit ?? ScreenLimits.Standard.ScreenshotWindows;
    var known = command.Parameters.Select(parameter => parameter.Name).ToHashSet(System.StringComparer.Ordinal);
    // Unknown names are sorted ordinally before the first is reported, so the same input always
    // yields the same error whatever the dictionary's order.
    if (parameters.Keys.Order(System.StringComparer.Ordinal).FirstOrDefault(name => !known.Contains(name)) is { } extra) throw new ScreenError(ScreenErrorCode.Unsupported, $"У команды {command.Signature} нет параметра «{ScreenText.Clean(extra, 40)}».");
    var arguments = new System.Collections.Generic.List<string>();
    foreach (var parameter in command.Parameters)
    {
      // Every declared parameter is required, and an empty value counts as missing.
      if (!parameters.TryGetValue(parameter.Name, out System.String value) || value.Length == 0) throw new ScreenError(ScreenErrorCode.Unsupported, $"Команде {command.Signature} нужен параметр «{parameter.Name}».");
      var isDrawing = parameter.Kind == AppCommandParameterKind.StrokePath;
      // Drawing paths get their own length cap; every other parameter is capped at 2000 as
      // measured by ScreenText.Count.
      var maxLength = isDrawing ? StrokePath.MaxLength : 2000;
      var strayMark = value.Any(character =>
      {
        var control = character < ' ' || character == '\u007f';
        // Characters below space and DEL are refused, except that a stroke path may carry tab,
        // newline and carriage return between its parts.
        return control && (!isDrawing || character is not ('\t' or '\n' or '\r'));
      });
      if (ScreenText.Count(value) > maxLength || strayMark) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» слишком длинный или содержит недопустимые знаки.");
      switch (parameter.Kind)
      {
        // Reached by the path kinds, Folder and Path, which are not listed below.
        default:
          // Expands a leading tilde, keeping the separator: with home "C:\Users\a", "~\Docs"
          // becomes "C:\Users\a\Docs"; "~x" is left as it is.
          var full = value == "~" ? home
            : value.StartsWith("~/", System.StringComparison.Ordinal) || value.StartsWith("~\\", System.StringComparison.Ordinal) ? home + value[1..] : value;
          // Relative paths are refused rather than resolved against any working folder.
          if (!PathRules.IsFull(full)) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — полный путь от корня диска или от «~».");
          var standardized = PathRules.Standardized(full);
          // The existence check runs on the standardized spelling, the same one passed on as the
          // argument.
          switch (await pathKind(standardized).ConfigureAwait(false))
          {
            case PathKind.Missing: throw new ScreenError(ScreenErrorCode.NotFound, $"По пути {ScreenText.Quoted(standardized, 200)} ничего нет.");
            case PathKind.Folder: break;
            // A file or program is accepted only for a Path parameter; a Folder parameter needs a
            // folder.
            default: if (parameter.Kind != AppCommandParameterKind.Path) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» должен быть папкой, а это файл или программа."); break;
          }
          arguments.Add(standardized);
          break;
        case AppCommandParameterKind.WebAddress:
          var address = PageAddress.Parse(value);
          if (address is not { Scheme: "http" or "https", Host.Length: > 0 }) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — адрес страницы, начинающийся с http:// или https://.");
          // The original text is passed on, not a reassembled address, once it has an http or
          // https scheme and a non-empty host.
          arguments.Add(value);
          break;
        case AppCommandParameterKind.Window:
          // Surrounding spaces and tabs are trimmed, and the parsed reference's own Text is what
          // is passed on.
          if (WindowRef.Parse(value.Trim(' ', '\t')) is not { } window) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — ссылка на окно вида w123 из ответа screen_apps.");
          arguments.Add(window.Text);
          break;
        case AppCommandParameterKind.Windows:
          var windows = new System.Collections.Generic.List<WindowRef>();
          // Commas, spaces and semicolons all separate, and empty pieces are dropped, so "w101,
          // w102" splits into two.
          foreach (var piece in value.Split(ListSeparators, System.StringSplitOptions.RemoveEmptyEntries))
          {
            if (WindowRef.Parse(piece) is not { } each) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — ссылки на окна вида w123 через запятую.");
            // Repeats are dropped in first-seen order, and the count is checked after that:
            // "w101,w102,w101" becomes "w101,w102".
            if (!windows.Contains(each)) windows.Add(each);
          }
          if (windows.Count < 1 || windows.Count > limitOfWindows) throw new ScreenError(ScreenErrorCode.Unsupported, $"В параметре «{parameter.Name}» должно быть от 1 до {limitOfWindows} окон.");
          arguments.Add(string.Join(",", windows.Select(item => item.Text)));
          break;
        case AppCommandParameterKind.ScreenshotFiles:
          var files = new System.Collections.Generic.List<string>();
          foreach (var piece in value.Split(ListSeparators, System.StringSplitOptions.RemoveEmptyEntries))
          {
            // Keeps only the last non-empty path segment, so a full path reduces to its file name;
            // a piece with no such segment is checked as given.
            var name = piece.Split('/', '\\').LastOrDefault(pieceName => pieceName.Length > 0) ?? piece;
            if (!ScreenshotComposer.IsOwnFileName(name)) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — имена файлов снимков вида zenvivia-screenshot-20270115-080000-000.png через запятую.");
            if (!files.Contains(name)) files.Add(name);
          }
          // At least two distinct files are needed, so "a.png,a.png" collapses to one and is
          // refused.
          if (files.Count < 2 || files.Count > limitOfWindows) throw new ScreenError(ScreenErrorCode.Unsupported, $"В параметре «{parameter.Name}» должно быть от 2 до {limitOfWindows} снимков.");
          arguments.Add(string.Join(",", files));
          break;
        case AppCommandParameterKind.StrokePath:
          // Parsed only to check it; the text itself goes on unchanged.
          StrokePath.Parse(value);
          arguments.Add(value);
          break;
        case AppCommandParameterKind.Place:
          // Trimmed and lowercased before parsing; the error lists the wire name of every
          // WindowPlace value.
          if (WindowPlaces.Parse(value.Trim(' ', '\t').ToLowerInvariant()) is not { } place) throw new ScreenError(ScreenErrorCode.Unsupported, $"Параметр «{parameter.Name}» — одно из: {string.Join(", ", System.Enum.GetValues<WindowPlace>().Select(item => WindowPlaces.WireName(item)))}.");
          // Passes the canonical wire name, not the model's spelling.
          arguments.Add(WindowPlaces.WireName(place));
          break;
      }
    }
    return arguments;
  }

  /// <summary>
  /// Browsers that get the Script-backed page commands as well as Universal.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<string> Chromium =
    [
      "chrome.exe", "msedge.exe", "brave.exe", "vivaldi.exe", "browser.exe", "opera.exe", "chromium.exe", "arc.exe"
    ];

  /// <summary>
  /// Recognised as browsers by IsBrowser but offered only the Universal commands.
  /// </summary>
  static readonly System.Collections.Generic.HashSet<string> OtherBrowsers =
    [
      "firefox.exe", "librewolf.exe", "waterfox.exe", "zen.exe", "duckduckgo.exe", "iexplore.exe"
    ];

  /// <summary>
  /// Offered to every program; none of these use Script implementations, which keeps
  /// NeedsAutomation false for programs that get only this set.
  /// </summary>
  static readonly AppCommand[] Universal =
  [
    new("activate", "вывести программу вперёд или запустить её", [], AppCommandEffect.Navigate, new AppCommandImplementation.Activate()),
    new("open_url", "открыть в программе страницу по адресу http или https",
      [new AppCommandParameter("url", AppCommandParameterKind.WebAddress)], AppCommandEffect.Navigate, new AppCommandImplementation.OpenUrl()),
    new("place_window", "поставить окно программы на экране",
      [new AppCommandParameter("window", AppCommandParameterKind.Window), new("place", AppCommandParameterKind.Place)], AppCommandEffect.Navigate, new AppCommandImplementation.PlaceWindow()),
    new("screenshot", "снять окна одной картинкой и отдать её человеку",
      [new AppCommandParameter("windows", AppCommandParameterKind.Windows)], AppCommandEffect.Read, new AppCommandImplementation.Screenshot()),
    new("draw", "нарисовать мышью в окне весь рисунок одним действием",
      [new AppCommandParameter("window", AppCommandParameterKind.Window), new("path", AppCommandParameterKind.StrokePath)], AppCommandEffect.Navigate, new AppCommandImplementation.Draw()),
    new("join_screenshots", "соединить сделанные снимки в одну картинку и отдать её человеку",
      [new AppCommandParameter("files", AppCommandParameterKind.ScreenshotFiles)], AppCommandEffect.Read, new AppCommandImplementation.JoinScreenshots()),
  ];

  /// <summary>
  /// Each runs a named explorer script; open_folder needs an existing folder, while reveal also
  /// takes a file.
  /// </summary>
  static readonly AppCommand[] ExplorerCommands =
  [
    new("front_folder", "путь папки, открытой в переднем окне Проводника", [], AppCommandEffect.Read, new AppCommandImplementation.Script("explorer.front_folder")),
    new("selection", "пути файлов и папок, выбранных в Проводнике", [], AppCommandEffect.Read, new AppCommandImplementation.Script("explorer.selection")),
    new("open_folder", "открыть папку в окне Проводника",
      [new AppCommandParameter("path", AppCommandParameterKind.Folder)], AppCommandEffect.Navigate, new AppCommandImplementation.Script("explorer.open_folder")),
    new("reveal", "показать файл или папку в Проводнике, ничего не открывая",
      [new AppCommandParameter("path", AppCommandParameterKind.Path)], AppCommandEffect.Navigate, new AppCommandImplementation.Script("explorer.reveal")),
  ];

  /// <summary>
  /// Both run named browser scripts; new_window takes the same checked web address as open_url.
  /// </summary>
  static readonly AppCommand[] BrowserCommands =
  [
    new("current_page", "адрес и заголовок открытой вкладки", [], AppCommandEffect.Read, new AppCommandImplementation.Script("browser.current_page")),
    new("new_window", "открыть страницу по адресу http или https в новом окне",
      [new AppCommandParameter("url", AppCommandParameterKind.WebAddress)], AppCommandEffect.Navigate, new AppCommandImplementation.Script("browser.new_window")),
  ];

  /// <summary>
  /// Shared by the Windows and ScreenshotFiles lists.
  /// </summary>
  static readonly char[] ListSeparators = [',', ' ', ';'];
}
