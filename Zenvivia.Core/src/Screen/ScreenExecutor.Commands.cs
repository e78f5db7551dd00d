/*
 * Runs app-specific commands for the screen assistant and builds the Russian text that describes
 * actions to the person. RunCommandAsync resolves the target application, passes a look gate,
 * finds the command in AppCommandCatalog and screens its web-address arguments against closed
 * hosts. It then asks ScreenGate for an allow, deny or confirm verdict, waits out a pause and
 * dispatches on the command's implementation. Changing commands are bracketed by BeginOwnAction
 * and EndOwnAction on the shared control object, and the output is checked again for closed pages
 * and trimmed to the configured size. The static helpers turn requests and element facts into
 * trace lines, activity titles and approval-dialog text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvivia.Core.Screen;

public sealed partial class ScreenExecutor
{
    /// <summary>
    /// Joins the images side by side, delivers them as one PNG named from the current time, and
    /// returns a three-line report. The report gives the composed size, the local file path, and
    /// either the chat link or an instruction to name the path. Aggregate only joins the lines with
    /// newlines.
    /// </summary>
    private async Task<string> DeliverAsync(IReadOnlyList<ScreenImage> images, string headline)
    {
        var composed = ScreenshotComposer.SideBySide(images, 24);
        // A null composition is reported as an internal error instead of delivering an empty file.
        if (composed is null)
        {
            throw new ScreenError(ScreenErrorCode.Internal, "Не удалось собрать снимок.", null);
        }

        DeliveredScreenshot delivered;
        try
        {
            delivered = await systems.Screenshots.DeliverAsync(
                ScreenshotComposer.Png(composed),
                ScreenshotComposer.FileName(now(), null),
                cancellation).ConfigureAwait(false);
        }
        catch (SystemFailure failure)
        {
            // Delivery failures from the system layer are rethrown as the screen error that
            // Translate builds.
            throw Translate(failure, "Снимка");
        }

        return new List<string>
        {
            $"{headline}, {composed.Width}×{composed.Height} пикселей.",
            "Файл на компьютере человека: " + delivered.Path,
            delivered.ChatLink is not null
                ? "Снимок загружен в чат. Человек увидит картинку, если в ответе будет эта ссылка без изменений: " + delivered.ChatLink
                : "В чат снимок не загрузился: человеку нужно назвать путь к файлу.",
        }.Aggregate("", (result, line) => result.Length == 0 ? line : result + "\n" + line);
    }

    /// <summary>
    /// Parses a command's parameters through the catalog, supplying the home path and a callback
    /// that asks the system what kind of thing a path is. Only RunCommandAsync passes windowLimit,
    /// and it passes the screenshot-window limit.
    /// </summary>
    private Task<IReadOnlyList<string>> ArgumentsAsync(AppCommand command, CommandRequest request,
        int? windowLimit = null) => AppCommandCatalog.ArgumentsAsync(command, request.Parameters,
        configuration.HomePath, path => systems.Applications.KindOfPathAsync(path, cancellation), windowLimit);

    /// <summary>
    /// Returns null for any request that is not a Draw command, including unknown commands, because
    /// a null implementation fails the Draw pattern. Lookup here uses the raw request.App, not a
    /// resolved bundle id.
    /// </summary>
    private async Task<PointerRequest?> DrawingRequestAsync(CommandRequest request)
    {
        var command = AppCommandCatalog.Command(request.Name, request.App);
        if (command?.Implementation is not AppCommandImplementation.Draw)
        {
            return null;
        }
        var arguments = await ArgumentsAsync(command, request).ConfigureAwait(false);
        // A Draw command must yield exactly two arguments: a window reference first and a stroke
        // path second.
        if (arguments.Count != 2 || WindowRef.Parse(arguments[0]) is not { } window)
        {
            throw new ScreenError(ScreenErrorCode.Unsupported, "Параметры команды не разобраны.", null);
        }
        return PointerRequest.Drawing(window, StrokePath.Parse(arguments[1]));
    }

    /// <summary>
    /// Resolves the application, runs two gate checks and an optional approval, waits out a pause
    /// for changing commands, executes the command and returns its trimmed output. Every refusal is
    /// thrown as a ScreenError, and most refusals record the approver in trace.
    /// </summary>
    private async Task<CommandResult> RunCommandAsync(CommandRequest request, ScreenCall call,
        ScreenPolicy policy, Trace trace)
    {
        var limits = configuration.Limits;
        var running = await systems.Applications.RunningApplicationsAsync(cancellation).ConfigureAwait(false);
        // Matching is case-insensitive on bundle id, so a request for "com.Example.App" finds a
        // running "com.example.app" and uses the running casing. Without a running match, the id
        // falls back to the policy grant's id and then to the raw request text.
        var wanted = request.App.ToLowerInvariant();
        var instance = running.FirstOrDefault(item => item.BundleId?.ToLowerInvariant() == wanted);
        var bundleId = instance?.BundleId
            ?? policy.Grant(request.App)?.BundleId
            ?? request.App;
        var name = instance?.Name
            ?? await systems.Applications.InstalledNameAsync(bundleId, cancellation).ConfigureAwait(false);
        // A null name means the app is neither running nor installed under that id.
        if (name is null)
        {
            throw new ScreenError(ScreenErrorCode.NotFound,
                "Программы " + ScreenText.Named(request.App, 60) +
                " на этом компьютере нет. Список доступных программ — в ответе screen_apps.", null);
        }

        // Pid 0 marks an app that is not running.
        var app = new AppIdentity(instance?.Pid ?? 0, bundleId, name);
        var isOwn = instance is not null && instance.Pid == configuration.OwnProcessId;
        trace.ApplicationId = bundleId;
        trace.Place = ScreenText.Clean(name, 80);
        // Before the command is even looked up, the app must pass a plain look check; a denial
        // here stops everything.
        if (ScreenGate.Decide(new GateInput(policy, app, new ActionFacts.Look())
            {
                IsOwnProcess = isOwn, IsScreenLocked = isScreenLocked,
            })
            is GateVerdict.Deny screenLookDenial)
        {
            trace.ApprovedBy = screenLookDenial.By;
            throw screenLookDenial.Error;
        }

        // The lookup uses the resolved bundle id. An unknown name lists every command signature
        // the app supports in the error.
        var command = AppCommandCatalog.Command(request.Name, bundleId);
        if (command is null)
        {
            var supported = string.Join(", ", AppCommandCatalog.Commands(bundleId).Select(item => item.Signature));
            throw new ScreenError(ScreenErrorCode.Unsupported,
                $"У программы {ScreenText.Named(name, 60)} нет команды «{ScreenText.Clean(request.Name, 40)}». Есть: {supported}.", null);
        }
        var arguments = await ArgumentsAsync(command, request, limits.ScreenshotWindows).ConfigureAwait(false);
        trace.Summary = "команда " + command.Name +
                        (arguments.Count == 0 ? "" : ": " + ScreenText.Clean(string.Join(" ", arguments), 240));

        // Address policy: command parameter addresses are judged before the run.
        for (var index = 0; index < command.Parameters.Count && index < arguments.Count; index++)
        {
            // The loop stops at the shorter of parameters and arguments, so parameters without a
            // parsed argument are never checked.
            if (command.Parameters[index].Kind != AppCommandParameterKind.WebAddress)
            {
                continue;
            }
            // A closed address is refused by rule before the gate or any confirmation dialog is
            // reached.
            if (ClosedApplications.ReasonForPage(arguments[index], policy.ClosedHosts) is { } reason)
            {
                trace.ApprovedBy = ScreenApprovalSource.Rule;
                throw new ScreenError(ScreenErrorCode.Denied,
                    "Этот адрес закрыт для ассистента: " + ClosedReasons.Explanation(reason) + ".", null);
            }
        }

        var verdict = ScreenGate.Decide(new GateInput(policy, app, new ActionFacts.Command(command))
        {
            IsOwnProcess = isOwn, IsScreenLocked = isScreenLocked, Now = now(),
        });
        // The switch has no default arm, so a verdict of any other type continues without setting
        // ApprovedBy.
        switch (verdict)
        {
            case GateVerdict.Allow allow:
                trace.ApprovedBy = allow.By;
                break;
            case GateVerdict.Deny denied:
                trace.ApprovedBy = denied.By;
                throw denied.Error;
            case GateVerdict.Confirm confirm:
                await AwaitApprovalAsync(call, "Хочет передать команду программе",
                    command.Name + (arguments.Count == 0 ? "" : " " + ScreenText.Quoted(string.Join(" ", arguments), 200)),
                    ScreenText.Clean(name, 80), confirm.Confirmation, trace).ConfigureAwait(false);
                break;
        }

        // Only read-effect commands run while the person holds control; everything else must wait
        // for the pause to clear.
        var changes = command.Effect != AppCommandEffect.Read;
        if (changes && control.Snapshot.Phase == ControlPhase.Paused)
        {
            // Clear continues the run and Stopped turns into StoppedError. Any other outcome
            // checks cancellation first, so a cancelled turn is reported as cancelled rather than
            // as still paused.
            switch (await control.WaitWhilePausedAsync(PauseTimeout(call), cancellation).ConfigureAwait(false))
            {
                case ControlWaitOutcome.Clear:
                    break;
                case ControlWaitOutcome.Stopped:
                    throw StoppedError;
                default:
                    CheckCancelled();
                    throw new ScreenError(ScreenErrorCode.Paused,
                        "Человек взял управление и пока не вернул его.", null);
            }
        }
        // Admission is checked per turn right before running, and any answer other than Proceed is
        // reported as stopped.
        CheckCancelled();
        if (control.Admission(call.TurnId) != ControlAdmission.Proceed)
        {
            throw StoppedError;
        }

        // BeginOwnAction is paired with EndOwnAction in the finally block, so a changing command
        // always ends its own action, even when it throws.
        if (changes)
        {
            control.BeginOwnAction();
        }
        var output = "";
        try
        {
            switch (command.Implementation)
            {
                // A running app is brought forward by pid, and a false result is an internal
                // error. An app that is not running is launched by bundle id instead. Either way
                // the output is the window list after activation.
                case AppCommandImplementation.Activate:
                    if (instance is not null)
                    {
                        if (!await systems.Applications.ActivateAsync(instance.Pid, cancellation).ConfigureAwait(false))
                        {
                            throw new ScreenError(ScreenErrorCode.Internal, "Не удалось вывести программу вперёд.", null);
                        }
                    }
                    else
                    {
                        await systems.Applications.LaunchAsync(bundleId, cancellation).ConfigureAwait(false);
                    }
                    output = await WindowsAfterActivationAsync(bundleId).ConfigureAwait(false);
                    break;
                // The first argument must parse as an absolute URI. This branch leaves output
                // empty, so the result text is empty.
                case AppCommandImplementation.OpenUrl:
                    if (arguments.Count == 0 || !Uri.TryCreate(arguments[0], UriKind.Absolute, out var address))
                    {
                        throw new ScreenError(ScreenErrorCode.Unsupported, "Адрес не разобран.", null);
                    }
                    await systems.Applications.OpenAsync(address, bundleId, cancellation).ConfigureAwait(false);
                    break;
                // Scripts need a running instance and the automation permission for that app
                // before the script source runs with the parsed arguments.
                case AppCommandImplementation.Script script:
                    if (instance is null)
                    {
                        throw new ScreenError(ScreenErrorCode.NotFound,
                            "Программа " + ScreenText.Named(name, 60) + " не запущена. Сначала выполните команду activate.", null);
                    }
                    await RequireAsync(new SystemPermission.Automation(bundleId), name).ConfigureAwait(false);
                    output = await systems.Commands.RunAsync(new AppScript(bundleId, script.Source),
                        arguments, cancellation).ConfigureAwait(false);
                    break;
                case AppCommandImplementation.PlaceWindow:
                    // The window comes from the first argument and the placement from the last.
                    // With a single argument, both are parsed from the same string.
                    if (arguments.Count == 0
                        || WindowRef.Parse(arguments[0]) is not { } windowArgument
                        || WindowPlaces.Parse(arguments[^1]) is not { } place)
                    {
                        throw new ScreenError(ScreenErrorCode.Unsupported, "Параметры команды не разобраны.", null);
                    }
                    output = await PlaceWindowAsync(windowArgument, place, bundleId, policy, trace).ConfigureAwait(false);
                    break;
                case AppCommandImplementation.Screenshot:
                    // The first argument is a comma-separated list. Empty entries are removed, and
                    // entries that WindowRef.Parse rejects are silently dropped by OfType, so the
                    // list may end up empty.
                    var windows = (arguments.Count > 0 ? arguments[0] : "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(WindowRef.Parse).OfType<WindowRef>().ToList();
                    output = await TakeScreenshotAsync(windows, policy, trace).ConfigureAwait(false);
                    break;
                case AppCommandImplementation.JoinScreenshots:
                    // Entries are passed through as raw strings without parsing.
                    output = await JoinScreenshotsAsync(
                        (arguments.Count > 0 ? arguments[0] : "").Split(',', StringSplitOptions.RemoveEmptyEntries),
                        trace).ConfigureAwait(false);
                    break;
                default:
                    // Any other implementation, such as Draw, is not run by this method and ends
                    // as an internal error.
                    throw new ScreenError(ScreenErrorCode.Internal, "Рисунок не выполнен.", null);
            }
        }
        catch (SystemFailure failure) when (failure.Kind == SystemFailureKind.PermissionMissing)
        {
            // A missing permission carries the automation permission in the error, so the caller
            // knows exactly what the person has to grant.
            throw new ScreenError(ScreenErrorCode.PermissionRequired,
                "Нет системного разрешения на команды программе " + ScreenText.Named(name, 60) +
                ". Выдать его может только человек.", new SystemPermission.Automation(bundleId));
        }
        catch (SystemFailure failure)
        {
            throw Translate(failure, "Команды " + command.Name);
        }
        finally
        {
            if (changes)
            {
                control.EndOwnAction();
            }
        }

        // Reading the URL of the front window follows the command into closed sites.
        if (command.Name == "current_page" &&
            ClosedApplications.ReasonForPage(output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                    policy.ClosedHosts) is { } page)
        {
            // The first non-empty output line is treated as the page address. The command has
            // already run, but its output is withheld when that page is closed.
            trace.ApprovedBy = ScreenApprovalSource.Rule;
            throw new ScreenError(ScreenErrorCode.Denied,
                "Страница в переднем окне закрыта для ассистента: " + ClosedReasons.Explanation(page) + ".", null);
        }

        // Output lines are cleaned to at most 1000 characters and kept while the running weight
        // fits limits.CommandOutput. Each kept line also costs one unit for its newline. With a
        // limit of 10 and weights 4, 4, 1: total becomes 5, then 10, and the third line fails
        // because 11 exceeds 10, so the result is truncated.
        var lines = new List<string>();
        var total = 0;
        var truncated = false;
        foreach (var raw in output.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = ScreenText.Clean(raw, 1000);
            if (line.Length == 0)
            {
                continue;
            }
            var weight = ScreenText.Count(line);
            // Truncation stops at the first line that does not fit; shorter lines after it are not
            // tried.
            if (total + weight > limits.CommandOutput)
            {
                truncated = true;
                break;
            }
            lines.Add(line);
            total += weight + 1;
        }
        return new CommandResult(bundleId, command.Name, string.Join("\n", lines), truncated);
    }

    // Role word in the accusative ("нажать кнопку", "выбрать ссылку") and the
    // genitive ("пункта меню") for the same role.
    private static (string Accusative, string Genitive) RoleNoun(ElementAttributes attributes) => attributes.Role switch
    {
        "AXButton" or "AXPopUpButton" or "AXMenuButton" => ("кнопку", "кнопки"),
        "AXMenuBarItem" or "AXMenuItem" => ("пункт меню", "пункта меню"),
        "AXLink" => ("ссылку", "ссылки"),
        "AXCheckBox" => ("флажок", "флажка"),
        "AXRadioButton" => ("переключатель", "переключателя"),
        "AXCell" or "AXRow" => ("строку", "строки"),
        "AXSearchField" or "AXTextArea" or "AXComboBox" or "AXTextField" => ("поле", "поля"),
        _ => ("элемент", "элемента"),
    };

    // Bound to what the element IS and what it SAYS — its name — rather than
    // to the kind of request that named it.
    private static string Name(ElementFacts element, bool genitive = false)
    {
        // The label falls back to the element's first descriptive text. If neither exists, only
        // the role noun is returned, for example just "кнопку" for an unlabelled button.
        var role = genitive ? RoleNoun(element.Attributes).Genitive : RoleNoun(element.Attributes).Accusative;
        var label = element.Label.Length > 0
            ? element.Label
            : element.Attributes.DescriptiveTexts.FirstOrDefault() ?? "";
        return label.Length > 0 ? role + " " + ScreenText.Named(label, 60) : role;
    }

    // Infinitive (for "Хочет …"), the same verb conjugated in the third
    // person (for the report of what happened), and the accusative object.
    private static (string Infinitive, string Third, string Object) Phrase(ElementAction action, ElementFacts element)
    {
        // Menu is the only action whose object takes the genitive ("открыть меню кнопки …"). The
        // default arm gives the cancel verbs to any action not listed.
        var name = Name(element);
        return action switch
        {
            ElementAction.Press => ("нажать", "Нажимает", name),
            ElementAction.Open => ("открыть", "Открывает", name),
            ElementAction.Menu => ("открыть меню", "Открывает меню", Name(element, genitive: true)),
            ElementAction.Select => ("выбрать", "Выбирает", name),
            ElementAction.Focus => ("поставить фокус на", "Ставит фокус на", name),
            ElementAction.Show => ("показать", "Показывает", name),
            ElementAction.Increment => ("увеличить", "Увеличивает", name),
            ElementAction.Decrement => ("уменьшить", "Уменьшает", name),
            ElementAction.Confirm => ("подтвердить", "Подтверждает", name),
            _ => ("отменить", "Отменяет", name),
        };
    }

    /// <summary>
    /// The application name is cleaned to 60 characters, and the title is appended after a dash
    /// only when it is non-empty.
    /// </summary>
    internal static string Place(string application, string title)
    {
        var app = ScreenText.Clean(application, 60);
        return !string.IsNullOrEmpty(title) ? app + " — " + ScreenText.Named(title, 60) : app;
    }

    /// <summary>
    /// Renders a point as whole-number coordinates separated by a comma.
    /// </summary>
    private static string At(ScreenPoint point) => ScreenJson.Whole(point.X) + ", " + ScreenJson.Whole(point.Y);

    // Neutral activity line.
    internal static string Summary(ScreenRequest request) => request switch
    {
        ScreenRequest.Apps => "список программ и окон",
        ScreenRequest.Describe(var describe)
            => (describe.Scope == DescribeScope.Menu ? "меню программы" : "описание окна")
               + (describe.Query is { } found ? ", поиск " + ScreenText.Named(found, 60) : ""),
        ScreenRequest.Snapshot => "снимок окна",
        ScreenRequest.Press(var press) => "действие " + ElementActions.WireName(press.Action) + " с элементом " + press.Element.Ref,
        ScreenRequest.SetText(var setText) => "ввести в " + setText.Element.Ref + ": " + ScreenText.Clean(setText.Text, 200),
        ScreenRequest.Command(var command) => "команда " + ScreenText.Clean(command.Name, 60),
        ScreenRequest.Pointer(var point) when point.Kind == PointerKind.Draw
            => $"рисунок мышью: линий — {point.Strokes.Count}, начало в точке {At(point.Point)}",
        ScreenRequest.Pointer(var point) => PointerVerb(point.Kind) + " в точке " + At(point.Point),
        ScreenRequest.Keyboard(var keyboard) => keyboard.Input switch
        {
            KeyboardInput.Text text => "набрать: " + ScreenText.Clean(text.Value, 200),
            KeyboardInput.Keys keys => "клавиши " + string.Join(" ", keys.Chords.Select(chord => chord.Text)),
            _ => "клавиши",
        },
        _ => "",
    };

    // Trace line with the element's own sentence where one exists.
    internal static string Summary(ScreenRequest request, ActionFacts facts) => (request, facts) switch
    {
        (ScreenRequest.Press(var press), ActionFacts.Press(var target, _))
            => Phrase(press.Action, target).Infinitive + " " + Phrase(press.Action, target).Object,
        (ScreenRequest.SetText(var setText), ActionFacts.SetText(var target, _))
            => "ввести в " + Name(target) + ": " + ScreenText.Clean(setText.Text, 200),
        (ScreenRequest.Pointer(var point), ActionFacts.Pointer batch) => point.Kind == PointerKind.Scroll || batch.Points.Count == 0
            ? Summary(request)
            : batch.Points[0].Chain.FirstOrDefault(item => item.Texts.Count > 0) is { } element
                ? Summary(request) + " (" + Name(element) + ")"
                : Summary(request),
        _ => Summary(request),
    };

    /// <summary>
    /// Draw and any kind not listed map to the drawing phrase. Summary handles Draw in its own arm
    /// before reaching this helper.
    /// </summary>
    private static string PointerVerb(PointerKind kind) => kind switch
    {
        PointerKind.Click => "щелчок",
        PointerKind.DoubleClick => "двойной щелчок",
        PointerKind.RightClick => "щелчок правой кнопкой",
        PointerKind.Drag => "перетаскивание",
        PointerKind.Scroll => "прокрутка",
        _ => "рисунок мышью",
    };

    // Short non-sensitive activity title.
    internal static string Activity(ScreenRequest request, ActionFacts? facts = null) => request switch
    {
        ScreenRequest.Describe => "Смотрит окно",
        ScreenRequest.Snapshot => "Снимает окно",
        ScreenRequest.Press(var press) when facts is ActionFacts.Press(var target, _)
            => Phrase(press.Action, target).Third + " " + Phrase(press.Action, target).Object,
        ScreenRequest.Press => "Работает с элементом",
        ScreenRequest.SetText => "Вводит текст",
        ScreenRequest.Pointer(var point) => point.Kind switch
        {
            PointerKind.Scroll => "Прокручивает окно",
            PointerKind.Drag => "Перетаскивает мышью",
            PointerKind.Draw => "Рисует мышью",
            _ => "Щёлкает мышью",
        },
        ScreenRequest.Keyboard(var keyboard) => keyboard.Input is KeyboardInput.Text ? "Набирает текст" : "Нажимает клавиши",
        ScreenRequest.Command => "Передаёт команду программе",
        ScreenRequest.Apps => "Смотрит список программ",
        _ => "Смотрит список программ",
    };

    // The sentence shown to the person in the approval dialog.
    internal static (string Title, string Detail) ApprovalText(ScreenRequest request, ActionFacts facts)
        => (request, facts) switch
        {
            (ScreenRequest.Press(var press), ActionFacts.Press(var target, _))
                when Phrase(press.Action, target) is var phrase
                => ("Хочет " + phrase.Infinitive, phrase.Object),
            (ScreenRequest.SetText(var setText), ActionFacts.SetText(var target, _))
                => ("Хочет ввести текст в " + Name(target), ScreenText.Quoted(setText.Text, 300)),
            (ScreenRequest.Pointer (var point), ActionFacts.Pointer batch) => ((point.Kind switch
            {
                PointerKind.Click => "Хочет щёлкнуть мышью",
                PointerKind.DoubleClick => "Хочет дважды щёлкнуть мышью",
                PointerKind.RightClick => "Хочет щёлкнуть правой кнопкой мыши",
                PointerKind.Drag => "Хочет перетащить мышью",
                PointerKind.Scroll => "Хочет прокрутить окно",
                _ => "Хочет нарисовать мышью, линий — " + point.Strokes.Count,
            }), ((batch.Points.Count > 0 && batch.Points[0].Chain.FirstOrDefault(item => item.Texts.Count > 0) is { } element
                ? Name(element) + ", "
                : batch.Points.Count > 0 && batch.Points[0].NearbyText.Count > 0
                    ? ScreenText.Named(batch.Points[0].NearbyText[0], 60) + ", "
                    : "") + "точка " + At(point.Point))),
            (ScreenRequest.Keyboard (var keyboard), _) => keyboard.Input switch
            {
                KeyboardInput.Text text => ("Хочет набрать текст", ScreenText.Quoted(text.Value, 300)),
                KeyboardInput.Keys keys => ("Хочет нажать клавиши", string.Join(" ", keys.Chords.Select(chord => chord.Display))),
                _ => ("Хочет нажать клавиши", ""),
            },
            _ => ("Хочет выполнить действие", Summary(request)),
        };
}
