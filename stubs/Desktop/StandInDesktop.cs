// Part of the stand-in for the Windows desktop behind screen control (a stand-in, not a real desktop):
// programs with windows, an element tree with names, values and frames, a clipboard, a picture of each
// window drawn from its elements, and input that changes element state. It serves the system interfaces
// ScreenExecutor reads through, and the person's own input for the control session.
using Zenvivia.Core.Screen;

namespace Zenvivia.StubDesktop;

public sealed class StandInDesktop :
    IApplicationSystem, IWindowSystem, IAccessibilitySystem, IWindowCaptureSystem, IInputSystem,
    IClipboardSystem, IAppCommandSystem, IUserInputMonitoring
{
    private readonly Lock gate = new();
    private readonly List<DesktopProgram> programs = [];
    /// <summary>Windows front to back.</summary>
    private readonly List<DesktopWindow> windows = [];
    private int nextPid = 4100;
    private uint nextWindow = 101;
    private Action<InputObservation>? observer;
    private bool buttonDown;
    private DesktopElement? pressedOn;

    public StandInDesktop() => Seed();

    public IReadOnlyList<DesktopProgram> Programs => programs;
    public IReadOnlyList<DesktopWindow> Windows => windows;
    /// <summary>The element that holds the keyboard focus.</summary>
    public DesktopElement? Focused { get; private set; }
    /// <summary>
    /// The clipboard is only this string: the machine's own clipboard is never read or written, and
    /// ClipboardChanges moves only on a copy posted here or on PersonCopies, whereas the Windows
    /// clipboard sequence number also moves whenever any other program copies.
    /// </summary>
    public string Clipboard { get; private set; } = "";
    public int ClipboardChanges { get; private set; }
    public ScreenPoint Cursor { get; private set; }
    public List<SyntheticEvent> Posted { get; } = [];
    public List<string> Opened { get; } = [];
    public ScreenRect WorkArea { get; set; } = new(0, 0, 1920, 1040);

    public DesktopProgram Program(string bundleId) => programs.First(program => program.BundleId == bundleId);
    public DesktopWindow WindowOf(string bundleId) => windows.First(window => window.Program.BundleId == bundleId);
    public DesktopElement Element(string bundleId, string title) =>
        WindowOf(bundleId).Root.SelfAndDescendants().First(element => element.Title == title);

    /// <summary>The person copies text themselves: the clipboard changes behind the assistant's back.</summary>
    public void PersonCopies(string text) { Clipboard = text; ClipboardChanges++; }

    /// <summary>The person touches the keyboard or mouse while control runs.</summary>
    public void PersonActs(InputObservationKind kind = InputObservationKind.Mouse) =>
        observer?.Invoke(new InputObservation(kind));

    /// <summary>Notepad and Explorer running, a password manager running, a browser installed.</summary>
    private void Seed()
    {
        var notepad = Start(new DesktopProgram("notepad.exe", "Блокнот"));
        var editor = Open(notepad, "Без имени — Блокнот", new ScreenRect(100, 80, 800, 600));
        editor.AddMenuBar("Файл", "Правка", "Вид");
        editor.Add(new DesktopElement("AXTextArea") { Placeholder = "Текст", Value = "", Frame = new(10, 40, 780, 480) });
        editor.Add(new DesktopElement("AXCheckBox", "Перенос по словам") { Value = "0", Frame = new(10, 530, 200, 24), Actions = { "AXPress" } });
        editor.Add(new DesktopElement("AXButton", "Сохранить") { Frame = new(580, 530, 100, 30), Actions = { "AXPress" } });
        editor.Add(new DesktopElement("AXButton", "Удалить файл") { Frame = new(690, 530, 100, 30), Actions = { "AXPress" } });

        var explorer = Start(new DesktopProgram("explorer.exe", "Проводник"));
        var folder = Open(explorer, "Документы", new ScreenRect(960, 80, 700, 500));
        var list = folder.Add(new DesktopElement("AXList", "Файлы") { Frame = new(10, 40, 680, 440) });
        folder.Add(new DesktopElement("AXCell", "отчёт.docx") { Frame = new(10, 40, 680, 24) }, list);
        folder.Add(new DesktopElement("AXCell", "план.txt") { Frame = new(10, 64, 680, 24) }, list);
        folder.Root.Url = "C:\\Users\\person\\Documents";

        var vault = Start(new DesktopProgram("keepass.exe", "KeePass"));
        var database = Open(vault, "Пароли — KeePass", new ScreenRect(300, 300, 600, 400));
        database.Add(new DesktopElement("AXTextField", "Мастер-пароль") { Subrole = "AXSecureTextField", Frame = new(20, 60, 400, 28) });

        programs.Add(new DesktopProgram("msedge.exe", "Microsoft Edge"));
        Focused = null;
    }

    private DesktopProgram Start(DesktopProgram program)
    {
        program.Pid = nextPid++;
        if (!programs.Contains(program)) programs.Add(program);
        return program;
    }

    /// <summary>Opens a window of a running program in front of the others.</summary>
    public DesktopWindow Open(DesktopProgram program, string title, ScreenRect frame)
    {
        var window = new DesktopWindow(nextWindow++, program, title, frame);
        lock (gate) windows.Insert(0, window);
        return window;
    }

    private DesktopWindow? Front => windows.FirstOrDefault();

    private void Raise(DesktopWindow window)
    {
        lock (gate)
        {
            windows.Remove(window);
            windows.Insert(0, window);
        }
        if (Focused?.Window != window) Focused = null;
    }

    // MARK: IApplicationSystem

    public Task<IReadOnlyList<RunningApplication>> RunningApplicationsAsync(CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<RunningApplication>>([.. programs.Where(program => program.IsRunning)
            .Select(program => new RunningApplication(program.Pid, program.BundleId, program.Name, Front?.Program == program))]);

    public Task<string?> InstalledNameAsync(string bundleId, CancellationToken cancellation = default) =>
        Task.FromResult(programs.FirstOrDefault(program => program.BundleId.Equals(bundleId, StringComparison.OrdinalIgnoreCase))?.Name);

    public Task<IReadOnlyList<InstalledApplication>> InstalledApplicationsAsync(CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<InstalledApplication>>([.. programs.Select(program => new InstalledApplication(program.BundleId, program.Name))]);

    public Task<bool> ActivateAsync(int pid, CancellationToken cancellation = default)
    {
        var window = windows.FirstOrDefault(item => item.Program.Pid == pid);
        if (window is not null) Raise(window);
        return Task.FromResult(window is not null);
    }

    public Task LaunchAsync(string bundleId, CancellationToken cancellation = default)
    {
        var program = programs.FirstOrDefault(item => item.BundleId.Equals(bundleId, StringComparison.OrdinalIgnoreCase))
            ?? throw SystemFailure.Gone();
        Start(program);
        Open(program, program.Name, new ScreenRect(200, 120, 900, 640));
        return Task.CompletedTask;
    }

    public Task OpenAsync(Uri url, string bundleId, CancellationToken cancellation = default)
    {
        Opened.Add(bundleId + " " + url);
        return Task.CompletedTask;
    }

    public Task<PathKind> KindOfPathAsync(string path, CancellationToken cancellation = default) =>
        Task.FromResult(Directory.Exists(path) ? PathKind.Folder
            : !File.Exists(path) ? PathKind.Missing
            : path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? PathKind.Launchable
            : PathKind.File);

    // MARK: IWindowSystem

    public Task<IReadOnlyList<SystemWindow>> WindowsAsync(CancellationToken cancellation = default)
    {
        lock (gate)
            return Task.FromResult<IReadOnlyList<SystemWindow>>([.. windows.Select(window =>
                new SystemWindow(window.Id, window.Program.Pid, window.Frame, 0, window.Title))]);
    }

    /// <summary>
    /// Always exactly one work area, the settable WorkArea, whatever monitors the machine has;
    /// Windows keeps one work area per monitor, each without the taskbar.
    /// </summary>
    public Task<IReadOnlyList<ScreenRect>> WorkAreasAsync(CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<ScreenRect>>([WorkArea]);

    // MARK: IAccessibilitySystem

    private DesktopElement Find(ElementToken token) =>
        windows.SelectMany(window => window.Root.SelfAndDescendants()
                .Concat(window.MenuBar?.SelfAndDescendants() ?? []))
            .FirstOrDefault(element => element.Id == token.Raw)
        ?? throw SystemFailure.Gone();

    private static ElementToken Token(DesktopElement element) => new(element.Id);

    public Task<IReadOnlyList<ElementToken>> WindowsAsync(int pid, CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<ElementToken>>([.. windows.Where(window => window.Program.Pid == pid).Select(window => Token(window.Root))]);

    /// <summary>The program's own front window holds its focus.</summary>
    public Task<ElementToken?> FocusedWindowAsync(int pid, CancellationToken cancellation = default) =>
        Task.FromResult(windows.FirstOrDefault(window => window.Program.Pid == pid) is { } front ? Token(front.Root) : (ElementToken?)null);

    public Task<ElementToken?> MenuBarAsync(int pid, CancellationToken cancellation = default) =>
        Task.FromResult(windows.FirstOrDefault(window => window.Program.Pid == pid)?.MenuBar is { } bar ? Token(bar) : (ElementToken?)null);

    public Task<ElementToken?> FocusedElementAsync(int pid, CancellationToken cancellation = default) =>
        Task.FromResult(Focused is { Window: { } window } focused && window.Program.Pid == pid ? Token(focused) : (ElementToken?)null);

    public Task<ElementToken?> ElementAtAsync(ScreenPoint point, int pid, CancellationToken cancellation = default)
    {
        var window = windows.FirstOrDefault(item => item.Frame.Contains(point));
        return Task.FromResult(window is not null && window.Program.Pid == pid && window.ElementAt(point) is { } found
            ? Token(found) : (ElementToken?)null);
    }

    public Task<ElementAttributes> AttributesAsync(ElementToken token, CancellationToken cancellation = default)
    {
        var element = Find(token);
        var window = element.Window!;
        return Task.FromResult(new ElementAttributes(element.Role)
        {
            Subrole = element.Subrole,
            Title = element.Title,
            Value = element.IsSecure ? null : element.Value,
            Placeholder = element.Placeholder,
            Url = element.Url,
            Frame = window.Global(element),
            IsEnabled = element.IsEnabled,
            IsFocused = Focused == element,
            IsSelected = element.IsSelected,
            Actions = element.Actions,
            ChildCount = element.Children.Count,
        });
    }

    public Task<ElementSettable> SettableAsync(ElementSettable candidates, ElementToken token, CancellationToken cancellation = default)
    {
        var element = Find(token);
        var settable = ElementSettable.Focused;
        if (element.IsTextInput && !element.IsSecure) settable |= ElementSettable.Value | ElementSettable.SelectedText;
        if (element.Role is "AXCell" or "AXRow" or "AXTab") settable |= ElementSettable.Selected;
        return Task.FromResult(settable & candidates);
    }

    public Task<IReadOnlyList<ElementToken>> ChildrenAsync(ElementToken token, int limit, CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<ElementToken>>([.. Find(token).Children.Take(limit).Select(Token)]);

    public Task<ElementToken?> ParentAsync(ElementToken token, CancellationToken cancellation = default) =>
        Task.FromResult(Find(token).Parent is { } parent ? Token(parent) : (ElementToken?)null);

    public Task PerformAsync(string action, ElementToken token, CancellationToken cancellation = default)
    {
        var element = Find(token);
        switch (action)
        {
            case "AXRaise":
                Raise(element.Window!);
                break;
            case "AXPress" or "AXOpen" when element.Actions.Contains(action):
                element.Press();
                break;
            default:
                throw SystemFailure.NotSupported();
        }
        return Task.CompletedTask;
    }

    public Task SetTextAsync(string text, ElementSettable attribute, ElementToken token, CancellationToken cancellation = default)
    {
        var element = Find(token);
        if (!element.IsTextInput || element.IsSecure) throw SystemFailure.NotSupported();
        element.Value = attribute == ElementSettable.Value ? text : element.Value + text;
        return Task.CompletedTask;
    }

    public Task SetFlagAsync(bool flag, ElementSettable attribute, ElementToken token, CancellationToken cancellation = default)
    {
        var element = Find(token);
        switch (attribute)
        {
            case ElementSettable.Focused when flag: Focused = element; break;
            case ElementSettable.Selected:
                foreach (var sibling in element.Parent?.Children ?? []) sibling.IsSelected = false;
                element.IsSelected = flag;
                break;
            default: throw SystemFailure.NotSupported();
        }
        return Task.CompletedTask;
    }

    public Task SetFrameAsync(ScreenRect frame, ElementToken window, CancellationToken cancellation = default)
    {
        var target = Find(window).Window!;
        target.Frame = frame;
        target.Root.Frame = new ScreenRect(0, 0, frame.Width, frame.Height);
        return Task.CompletedTask;
    }

    // MARK: IWindowCaptureSystem

    /// <summary>A white window with a grey title strip and each element as a filled box; pressed
    /// check boxes and text with a value come out darker.</summary>
    public Task<ScreenImage?> CaptureAsync(uint windowId, int maxPixelEdge, CancellationToken cancellation = default)
    {
        // The picture is drawn from the element frames, not taken from what the window shows, so
        // text, icons and anything outside the element tree never appear in it; a real Windows
        // window capture returns the window's rendered pixels.
        var window = windows.FirstOrDefault(item => item.Id == windowId) ?? throw SystemFailure.Gone();
        var scale = Math.Min(1, maxPixelEdge / Math.Max(window.Frame.Width, window.Frame.Height));
        int width = Math.Max(1, (int)(window.Frame.Width * scale)), height = Math.Max(1, (int)(window.Frame.Height * scale));
        var pixels = new byte[width * height * 4];
        void Fill(ScreenRect rect, byte shade)
        {
            for (var y = Math.Max(0, (int)(rect.MinY * scale)); y < Math.Min(height, (int)(rect.MaxY * scale)); y++)
                for (var x = Math.Max(0, (int)(rect.MinX * scale)); x < Math.Min(width, (int)(rect.MaxX * scale)); x++)
                {
                    var index = (y * width + x) * 4;
                    pixels[index] = pixels[index + 1] = pixels[index + 2] = shade;
                    pixels[index + 3] = 255;
                }
        }
        Fill(window.Root.Frame, 255);
        Fill(new ScreenRect(0, 0, window.Frame.Width, 30), 200);
        foreach (var element in window.Root.SelfAndDescendants().Skip(1))
            Fill(element.Frame, element.Value is "1" || !string.IsNullOrEmpty(element.Value) && element.IsTextInput ? (byte)120 : (byte)230);
        return Task.FromResult<ScreenImage?>(new ScreenImage(width, height, pixels));
    }

    // MARK: IInputSystem

    public Task PostAsync(IReadOnlyList<SyntheticEvent> events, CancellationToken cancellation = default)
    {
        // Events only change this model's cursor, focus and element state; none are sent to
        // Windows, so no real window receives them.
        foreach (var step in events)
        {
            Posted.Add(step);
            switch (step)
            {
                case SyntheticEvent.MouseMove move: Cursor = move.To; break;
                case SyntheticEvent.MouseDrag drag: Cursor = drag.To; break;
                case SyntheticEvent.MouseDown down:
                    Cursor = down.At;
                    buttonDown = true;
                    pressedOn = HitTest(down.At);
                    if (pressedOn is not null) Raise(pressedOn.Window!);
                    if (pressedOn is { IsTextInput: true } || pressedOn?.Actions.Contains("AXPress") == true) Focused = pressedOn;
                    break;
                case SyntheticEvent.MouseUp up:
                    // A click is a press and release on the same element.
                    if (buttonDown && up.Button == MouseButton.Left && pressedOn is not null && HitTest(up.At) == pressedOn
                        && pressedOn.Actions.Contains("AXPress"))
                        pressedOn.Press();
                    buttonDown = false;
                    pressedOn = null;
                    break;
                case SyntheticEvent.Text text:
                    Type(text.Value);
                    break;
                case SyntheticEvent.Key { IsDown: true } key:
                    Key(key.Chord);
                    break;
            }
        }
        return Task.CompletedTask;
    }

    private DesktopElement? HitTest(ScreenPoint point) =>
        windows.FirstOrDefault(window => window.Frame.Contains(point))?.ElementAt(point);

    private void Type(string text)
    {
        // Typed text always goes to the end of the value, with no caret or selection, and a secure
        // field drops it; a Windows text box inserts at the caret, replacing any selection, and a
        // password box also takes typed text.
        if (Focused is { IsTextInput: true, IsSecure: false } field) field.Value += text;
    }

    private void Key(KeyChord chord)
    {
        // Copy takes the focused element's whole value rather than a selection, and paste types
        // the clipboard through Type, so the pasted text also lands at the end of the value.
        if (chord.HasPrimary && chord.IsKey('c') && Focused?.Value is { } copied) { Clipboard = copied; ClipboardChanges++; return; }
        if (chord.HasPrimary && chord.IsKey('v')) { Type(Clipboard); return; }
        if (chord.IsKey(NamedKey.Delete) && Focused is { IsTextInput: true, Value.Length: > 0 } field) { field.Value = field.Value[..^1]; return; }
        if (chord.IsKey(NamedKey.Return) && Focused is { IsTextInput: true } area && area.Role == "AXTextArea") { area.Value += "\n"; return; }
        if ((chord.IsKey(NamedKey.Return) || chord.IsKey(NamedKey.Space)) && Focused?.Actions.Contains("AXPress") == true) Focused.Press();
    }

    // MARK: IClipboardSystem

    public Task<int> ChangeCountAsync(CancellationToken cancellation = default) => Task.FromResult(ClipboardChanges);

    // MARK: IAppCommandSystem

    public Task<string> RunAsync(AppScript script, IReadOnlyList<string> arguments, CancellationToken cancellation = default)
    {
        var explorer = windows.FirstOrDefault(window => window.Program.BundleId == "explorer.exe");
        return Task.FromResult(script.Source switch
        {
            "explorer.front_folder" => explorer?.Root.Url ?? "",
            "explorer.selection" => string.Join("\n", explorer?.Root.SelfAndDescendants()
                .Where(element => element.IsSelected).Select(element => explorer.Root.Url + "\\" + element.Title) ?? []),
            "explorer.open_folder" or "explorer.reveal" => Record(script.Source, arguments),
            "browser.new_window" => Record(script.Source, arguments),
            _ => throw SystemFailure.NotSupported(),
        });
    }

    private string Record(string source, IReadOnlyList<string> arguments)
    {
        Opened.Add(source + " " + string.Join(" ", arguments));
        return "";
    }

    // MARK: IUserInputMonitoring

    public void Start(Action<InputObservation> observe) => observer = observe;

    /// <summary>
    /// Start and Stop only swap the observer; no real keyboard or mouse is watched, so the person's
    /// input arrives only through PersonActs.
    /// </summary>
    public void Stop() => observer = null;

    // MARK: ScreenSystems

    /// <summary>The executor's systems over this desktop; recognition reads nothing, permissions are granted.</summary>
    public ScreenSystems Systems(IScreenshotDeliverySystem screenshots) => new(
        this, this, this, this, new NoTextRecognition(), this, this, new WindowsPermissions(), this, screenshots);
}
