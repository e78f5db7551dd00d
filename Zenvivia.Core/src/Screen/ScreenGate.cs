namespace Zenvivia.Core.Screen;

/// <summary>
/// Разрешает ли очередное действие ассистента работу с экраном.
///
/// Это чистая логика без системных вызовов: решение зависит только от запроса и обстоятельств,
/// которые принёс сервис, поэтому всю политику можно проверить модульным тестом.
/// </summary>
public static class ScreenGate {
    // Сообщения отказа идут в ответ инструменту и читаются оператором: одна фраза, без жаргона.
    private static readonly ScreenError SecretRefusal = new(ScreenErrorCode.Denied,
        "Это поле для пароля или кода. Ассистент не вводит секреты и не действует в таких полях: " +
        "попросите человека заполнить поле самому.");

    /// <summary>
    /// Roles that say nothing about what sits under a point. When the top element of a point's
    /// chain has one of these roles, the point counts as identified only if nearby text exists or
    /// one of the top three chain levels carries text.
    /// </summary>
    private static readonly HashSet<string> OpaqueRoles = new() {
        "AXGroup", "AXUnknown", "AXImage", "AXWindow", "AXScrollArea", "AXWebArea",
        "AXLayoutArea", "AXSplitGroup", "AXGenericElement", "AXCanvas", "AXApplication"
    };

    /// <summary>То, что решает проверка; сервис превращает это в ответ инструменту и событие.</summary>
    private sealed record Outcome(GateConfirmation? Confirmation, ScreenError? Error, ScreenApprovalSource Source) {
        /// <summary>
        /// Passing and confirming are credited to the mode, while refusals built by Deny are
        /// credited to a rule. Decide forwards this source with the verdict.
        /// </summary>
        public static readonly Outcome Pass = new(null, null, ScreenApprovalSource.Mode);

        public static Outcome Confirm(IrreversibleKind? kind, string reason) =>
            new(new GateConfirmation(kind, reason), null, ScreenApprovalSource.Mode);

        public static Outcome Deny(ScreenError error) => new(null, error, ScreenApprovalSource.Rule);

        public static Outcome Deny(ScreenErrorCode code, string message) => Deny(new ScreenError(code, message));
    }

    /// <summary>
    /// Отказ, не зависящий от выбранной программы и действия: доступ выключен, экран заблокирован.
    /// </summary>
    public static ScreenError? GeneralRefusal(ScreenPolicy policy, bool isScreenLocked) {
        if (!policy.IsEnabled) {
            return new ScreenError(ScreenErrorCode.Denied,
                "Работа с экраном на этом компьютере выключена. Включить её может только человек в настройках.");
        }

        if (isScreenLocked) {
            return new ScreenError(ScreenErrorCode.Denied,
                "Экран заблокирован: с окнами можно работать только при разблокированном экране.");
        }

        return null;
    }

    public static GateVerdict Decide(GateInput input) {
        // The general refusal comes before every other check, so a disabled setting or a locked
        // screen is reported even for closed programs or plain looks.
        if (GeneralRefusal(input.Policy, input.IsScreenLocked) is { } refusal) {
            return new GateVerdict.Deny(refusal, ScreenApprovalSource.Rule);
        }

        var app = ScreenText.Named(input.App.Name);

        // Закрытые программы — самое первое: никакой режим никогда не разрешает.
        if (ClosedApplications.Reason(input.App.BundleId, input.App.Name, input.IsOwnProcess) is { } closed) {
            return new GateVerdict.Deny(new ScreenError(ScreenErrorCode.Denied,
                $"Программа {app} закрыта для ассистента: {ClosedReasons.Explanation(closed)}. "
                + "Это правило нельзя изменить."), ScreenApprovalSource.Rule);
        }

        // Без разрешения нет доступа ни к какой программе. Когда человек разрешил все программы,
        // разрешения нет только у окна без идентификатора.
        var grant = input.Policy.Grant(input.App.BundleId);
        if (grant is null) {
            var message = input.Policy.AllowsAllApps
                ? "Программу " + app + " не удаётся опознать: у неё нет идентификатора, поэтому работать с ней нельзя."
                : "Программы " + app + " нет в списке разрешённых. Добавить её может только человек " +
                  "в настройках Нейроключа; список доступных программ — в ответе screen_apps.";
            return new GateVerdict.Deny(new ScreenError(ScreenErrorCode.Denied, message), ScreenApprovalSource.Rule);
        }

        // Закрытый хост страницы и закрытое по заголовку окно — тоже отказ.
        if ((ClosedApplications.ReasonForPage(input.PageUrl, input.Policy.ClosedHosts) ??
            ClosedApplications.ReasonForWindowTitle(input.WindowTitle)) is { } closedWindow) {
            return new GateVerdict.Deny(new ScreenError(ScreenErrorCode.Denied,
                "Это окно закрыто для ассистента: " + ClosedReasons.Explanation(closedWindow) + "."),
                ScreenApprovalSource.Rule);
        }

        // Только просмотр: разрешены look и команды, которые не меняют состояние.
        if (input.Facts is ActionFacts.Look || input.Facts is ActionFacts.Command { Value.Effect: AppCommandEffect.Read }) {
            return new GateVerdict.Allow(ScreenApprovalSource.Mode);
        }

        // This refusal is credited to the mode, not to a rule, unlike the refusals above it.
        if (grant.Level == ScreenAccessLevel.View) {
            return new GateVerdict.Deny(new ScreenError(ScreenErrorCode.Denied,
                "Для программы " + app + " разрешён только просмотр: действовать в ней нельзя."),
                ScreenApprovalSource.Mode);
        }

        // Any other facts skip the per-action checks. For them, only the grant level below decides
        // between allowing and confirming.
        var outcome = input.Facts switch {
            ActionFacts.Press press => Press(press.Element, press.Action, input),
            ActionFacts.SetText setText => SetText(setText.Element, setText.Mode, input),
            ActionFacts.Pointer pointer => Pointer(pointer.Kind, pointer.Points, input),
            ActionFacts.Keyboard keyboard => Keyboard(keyboard.Input, keyboard.Focus, input),
            _ => Outcome.Pass,
        };

        // A refusal always wins over a confirmation from the same check.
        if (outcome.Error is not null) {
            return new GateVerdict.Deny(outcome.Error, outcome.Source);
        }

        if (outcome.Confirmation is not null) {
            // Режим без подтверждений снимает их, но не для программы, где человек просил
            // спрашивать о каждом действии.
            if (input.Policy.SkipsConfirmations && grant.Level != ScreenAccessLevel.Ask) {
                return new GateVerdict.Allow(ScreenApprovalSource.Mode);
            }

            return new GateVerdict.Confirm(outcome.Confirmation);
        }

        // An Ask grant asks even when the action itself raised nothing. The reason differs for a
        // listed program and for the default that covers unlisted ones.
        if (grant.Level == ScreenAccessLevel.Ask) {
            var reason = input.Policy.IsListed(input.App.BundleId)
                ? "Для этой программы вы просили спрашивать о каждом действии."
                : "Для программ не из списка выбрано «Спрашивать о каждом действии». Изменить — в настройках, вкладка «Программы».";
            return new GateVerdict.Confirm(new GateConfirmation(null, reason));
        }

        return new GateVerdict.Allow(ScreenApprovalSource.Mode);
    }

    // MARK: свежесть и опознание

    /// <summary>null — свежо, иначе отказ.</summary>
    private static ScreenError? Staleness(GateInput input, bool needsLookPerAction) {
        DateTimeOffset looked;
        if (input.History.LastLookAt is { } at) {
            looked = at;
        } else {
            // A missing look is refused first, whatever the action.
            return new ScreenError(ScreenErrorCode.Stale,
                "Сначала посмотрите окно: screen_describe или screen_snapshot.");
        }

        // Человек вмешался в окно после последнего просмотра — описание устарело, хоть оно и «свежее» по часам.
        if (input.Interventions > input.History.InterventionsAtLook) {
            // A newer intervention invalidates the look, even for actions that do not need a look
            // per action.
            return new ScreenError(ScreenErrorCode.Stale,
                "Человек вмешивался в работу после вашего последнего просмотра. Посмотрите окно заново "
                + "и решите, что делать дальше.");
        }

        // Only pointer actions demand a look after each action and within the freshness window.
        if (!needsLookPerAction) {
            return null;
        }

        // После действия окно могло измениться — посмотрите снова.
        if (input.History.ActedSinceLook) {
            return new ScreenError(ScreenErrorCode.Stale,
                "После прошлого действия окно могло измениться. Посмотрите его заново, прежде чем действовать мышью.");
        }

        // The comparison is strict. With a 30 s window, a look exactly 30 s old passes and a look
        // 31 s old is refused.
        if (input.Now - looked > input.LookFreshness) {
            return new ScreenError(ScreenErrorCode.Stale,
                "Окно смотрели слишком давно. Посмотрите его заново, прежде чем действовать мышью.");
        }

        return null;
    }

    /// <summary>null — элемент найден и тот же, иначе отказ.</summary>
    private static ScreenError? Identity(ElementFacts element) {
        // No shown fingerprint means the reference never appeared in the last description, so this
        // is NotFound rather than Stale.
        if (element.ShownFingerprint is not { } shown) {
            return new ScreenError(ScreenErrorCode.NotFound,
                "Элемента " + element.Token.Ref + " нет в последнем описании окна. Вызовите screen_describe и возьмите ссылку оттуда.");
        }

        if (shown != element.Fingerprint) {
            return new ScreenError(ScreenErrorCode.Stale,
                "Элемент " + element.Token.Ref + " изменился с тех пор, как вы его видели. Посмотрите окно заново.");
        }

        return null;
    }

    private static Outcome Press(ElementFacts element, ElementAction action, GateInput input) {
        if (Staleness(input, needsLookPerAction: false) is { } freshnessError) {
            return Outcome.Deny(freshnessError);
        }

        if (Identity(element) is { } identityError) {
            return Outcome.Deny(identityError);
        }

        // The secret check comes after identity, so an unknown or changed reference is reported as
        // such first.
        if (SecureFields.Kind(element.Attributes) is not null) {
            return Outcome.Deny(SecretRefusal);
        }

        if (!element.Attributes.IsEnabled) {
            return Outcome.Deny(ScreenErrorCode.Unsupported,
                "Элемент " + element.Token.Ref + " сейчас недоступен (disabled).");
        }

        if (!element.Attributes.Supports(action)) {
            return Outcome.Deny(ScreenErrorCode.Unsupported,
                $"Элемент {element.Token.Ref} не умеет действие «{ElementActions.WireName(action)}». "
                + "Что он умеет, видно в его строке описания окна.");
        }

        // Дальше проверяются только действия, которые могут что-то запустить.
        switch (action) {
            // Focus, Select, Menu and other actions pass here without the irreversible or paste
            // checks.
            case ElementAction.Confirm or ElementAction.Press or ElementAction.Open:
                break;
            default:
                return Outcome.Pass;
        }

        // Сначала смотрим на подпись самого элемента.
        if (Irreversible.Classify(element.Texts) is { } sends) {
            return Outcome.Confirm(sends,
                "Действие " + IrreversibleKinds.Consequence(sends) + ".");
        }

        // Затем на текст диалога, если сам элемент не похож на «Отмену» или «Закрыть».
        if (element.DialogTexts.Count > 0 && !Irreversible.IsCancelLike(element.Texts) &&
            Irreversible.Classify(element.DialogTexts) is { } confirms) {
            return Outcome.Confirm(confirms, "Судя по тексту окна, действие " + IrreversibleKinds.Consequence(confirms) + ".");
        }

        // «Вставить» берёт из буфера то, что положил туда не ассистент.
        if (!input.ClipboardIsOwn && PasteRule.IsPaste(element.Texts)) {
            return Outcome.Confirm(null, "Вставка возьмёт из буфера обмена то, что положил туда не ассистент.");
        }

        return Outcome.Pass;
    }

    private static Outcome SetText(ElementFacts element, SetTextMode mode, GateInput input) {
        if (Staleness(input, needsLookPerAction: false) is { } freshnessError) {
            return Outcome.Deny(freshnessError);
        }

        if (Identity(element) is { } identityError) {
            return Outcome.Deny(identityError);
        }

        if (SecureFields.Kind(element.Attributes) is not null) {
            return Outcome.Deny(SecretRefusal);
        }

        if (!element.Attributes.IsEnabled) {
            return Outcome.Deny(ScreenErrorCode.Unsupported,
                "Элемент " + element.Token.Ref + " сейчас недоступен (disabled).");
        }

        // The Replace mode needs a settable value, and any other mode needs settable selected
        // text.
        var required = mode == SetTextMode.Replace ? ElementSettable.Value : ElementSettable.SelectedText;
        if ((element.Attributes.Settable & required) == 0) {
            return Outcome.Deny(ScreenErrorCode.Unsupported,
                "В элемент " + element.Token.Ref + " нельзя записать текст напрямую. "
                + "Поставьте в него фокус (screen_press с action=focus) и наберите текст через screen_keys.");
        }

        return Outcome.Pass;
    }

    // MARK: точки

    private static string Spot(ScreenPoint point) => ScreenJson.Whole(point.X) + ", " + ScreenJson.Whole(point.Y);

    private static Outcome Pointer(PointerKind kind, IReadOnlyList<PointFacts> points, GateInput input) {
        // Pointer actions are the only ones that pass true here.
        if (Staleness(input, needsLookPerAction: true) is { } freshnessError) {
            return Outcome.Deny(freshnessError);
        }

        // Каждая точка проверяется отдельно: у перетаскивания их две.
        for (var index = 0; index < points.Count; index++) {
            var point = points[index];

            if (!point.IsInsideWindow) {
                // Конец перетаскивания может лежать вне окна: туда тянуть можно, если это место не закрыто.
                if (kind == PointerKind.Drag && index > 0 && point.Outside is { } openSpot) {
                    // An allowed drop skips the cover and secret checks for this point, since
                    // those apply only inside the window.
                    if (DropRefusal(openSpot, input) is not { } dropError) {
                        continue;
                    }

                    return Outcome.Deny(dropError);
                }

                return Outcome.Deny(ScreenErrorCode.Unsupported,
                    "Точка " + Spot(point.Point) + " вне окна. Координаты — в точках от левого верхнего угла окна.");
            }

            // Точку закрывает другое окно этой же программы: щелчок попал бы в него.
            if (point.CoverWindow is { } cover) {
                return Outcome.Deny(ScreenErrorCode.Obscured,
                    $"Точку {Spot(point.Point)} закрывает другое окно этой же программы — {cover.Named}: "
                    + "щелчок попал бы в него. Работайте с ним: " + cover.Advice);
            }

            // Точку закрывает окно другой программы.
            if (point.CoveredBy is { } covered) {
                return Outcome.Deny(ScreenErrorCode.Obscured,
                    $"Точку {Spot(point.Point)} закрывает другое окно ({ScreenText.Named(covered)}). "
                    + "Щелчок попал бы не туда. Посмотрите окно заново.");
            }

            // Поле пароля или кода в двух верхних уровнях под точкой — отказ.
            if (point.Chain.Take(2).Any(item => SecureFields.Kind(item.Attributes) is not null)) {
                return Outcome.Deny(SecretRefusal);
            }
        }

        // Прокрутка проходит без дальнейших проверок.
        if (kind == PointerKind.Scroll) {
            return Outcome.Pass;
        }

        // Лестница действий: щелчок мышью разрешён, только если действие через элемент уже пробовали.
        // Перетаскивание и рисование ей не подчиняются.
        if (kind != PointerKind.Drag && kind != PointerKind.Draw && points.Count > 0) {
            if (LadderHint(kind, points[0].Chain, input.History.Attempted) is { } hint) {
                return Outcome.Deny(ScreenErrorCode.Denied, hint);
            }
        }

        // Points are checked in order and the first match decides. Within one point, an
        // irreversible label wins over paste.
        foreach (var point in points) {
            // Подписи под точкой: три уровня цепочки и текст рядом.
            var textUnder = point.Chain.Take(3).SelectMany(item => item.Texts).Concat(point.NearbyText).ToList();

            if (Irreversible.Classify(textUnder) is { } irreversible) {
                return Outcome.Confirm(irreversible, "Судя по подписи в этой точке, действие " + IrreversibleKinds.Consequence(irreversible) + ".");
            }

            if (!input.ClipboardIsOwn && PasteRule.IsPaste(textUnder)) {
                return Outcome.Confirm(null, "Вставка возьмёт из буфера обмена то, что положил туда не ассистент.");
            }
        }

        // Drawing is exempt, and points outside the window are never asked about here.
        if (input.ConfirmUnidentifiedPoint && kind != PointerKind.Draw) {
            foreach (var point in points) {
                if (point.IsInsideWindow && !IsIdentified(point)) {
                    return Outcome.Confirm(null, "Не удалось определить, что находится в точке " + Spot(point.Point) + ".");
                }
            }
        }

        return Outcome.Pass;
    }

    /// <summary>
    /// Почему конец перетаскивания вне окна нельзя бросить в это место. null — можно.
    /// </summary>
    private static ScreenError? DropRefusal(OutsideSpot spot, GateInput input) {
        switch (spot) {
            case OutsideSpot.Window window:
                var named = ScreenText.Named(window.App.Name);
                if (ClosedApplications.Reason(window.App.BundleId, window.App.Name, window.IsOwnProcess) is { } closed) {
                    return new ScreenError(ScreenErrorCode.Denied,
                        $"Тянуть в окно программы {named} нельзя: она закрыта для ассистента ({ClosedReasons.Explanation(closed)}).");
                }

                // The pattern refuses both a missing grant and a view-only grant.
                if (input.Policy.Grant(window.App.BundleId) is not { Level: not ScreenAccessLevel.View }) {
                    return new ScreenError(ScreenErrorCode.Denied,
                        "Тянуть в окно программы " + named + " нельзя: действовать в ней ассистенту не разрешено.");
                }

                if (ClosedApplications.ReasonForWindowTitle(window.Title) is { } closedTitle) {
                    return new ScreenError(ScreenErrorCode.Denied,
                        "Тянуть в это окно нельзя: оно закрыто для ассистента (" + ClosedReasons.Explanation(closedTitle) + ").");
                }

                return null;
            default:
                // Any spot other than a window of a program, such as the desktop, is allowed only
                // when all programs are allowed.
                return input.Policy.AllowsAllApps
                    ? null
                    : new ScreenError(ScreenErrorCode.Denied,
                        "Тянуть на рабочий стол и в другие места вне окон разрешённых программ можно, " +
                        "только когда человек разрешил все программы.");
        }
    }

    /// <summary>Элемент в такой точке различим: есть текст рядом, понятная роль или подпись в цепочке.</summary>
    private static bool IsIdentified(PointFacts point) {
        if (point.NearbyText.Count > 0) {
            return true;
        }

        // An empty chain with no nearby text leaves nothing to identify the point by.
        if (point.Chain is not [var first, ..]) {
            return false;
        }

        if (!OpaqueRoles.Contains(first.Attributes.Role)) {
            return true;
        }

        return point.Chain.Take(3).Any(item => item.Texts.Count > 0);
    }

    /// <summary>
    /// Подсказка лестницы: каким действием элемента в этой точке обойтись без мыши. null — подсказки нет.
    ///
    /// Ищем в первых четырёх уровнях цепочки первый доступный элемент с подходящим действием;
    /// если действие через него уже пробовали, подсказки нет и мышь разрешена.
    /// </summary>
    private static string? LadderHint(PointerKind kind, IReadOnlyList<ElementFacts> chain,
        IReadOnlySet<ElementToken> attempted) {
        ElementAction wanted;

        switch (kind) {
            case PointerKind.Click:
                wanted = ElementAction.Press;
                break;
            case PointerKind.DoubleClick:
                wanted = ElementAction.Open;
                break;
            case PointerKind.RightClick:
                wanted = ElementAction.Menu;
                break;
            default:
                return null;
        }

        // At most four levels are searched, and disabled elements are skipped. The first enabled
        // element with a usable action decides, and deeper levels are not considered.
        for (var depth = 0; depth < Math.Min(4, chain.Count); depth++) {
            var element = chain[depth];
            if (!element.Attributes.IsEnabled) {
                continue;
            }

            // A click maps to Press, then Select. A double click maps to Open, and a right click
            // maps to Menu. A new list is built at each depth, so the Focus added below never
            // carries over to deeper levels.
            var options = wanted == ElementAction.Press
                ? new List<ElementAction> { ElementAction.Press, ElementAction.Select }
                : [wanted];

            // Поле ввода на верхнем уровне можно ещё и сфокусировать.
            if (kind == PointerKind.Click && depth == 0 && element.Attributes.IsTextInput) {
                options.Add(ElementAction.Focus);
            }

            ElementAction? usable = null;
            // Options are tried in list order, so Press is suggested before Select and Select
            // before Focus.
            foreach (var option in options) {
                if (element.Attributes.Supports(option)) {
                    usable = option;
                    break;
                }
            }

            if (usable is { } action) {
                // Действие через этот элемент уже пробовали — мышь разрешена.
                if (attempted.Contains(element.Token)) {
                    // An earlier attempt through this element is what allows the mouse, even if a
                    // deeper element also supports the action.
                    return null;
                }

                // With an empty label, only the role is shown.
                var who = element.Label.Length == 0
                    ? element.Attributes.DisplayRole
                    : element.Attributes.DisplayRole + " " + ScreenText.Quoted(element.Label, 60);

                return $"В этой точке элемент {element.Token.Ref} ({who}): выполните screen_press с element={element.Token.Ref} "
                    + $"и action={ElementActions.WireName(action)}. "
                    + "Мышь разрешена, только если действие через элемент уже пробовали и оно не сработало.";
            }
        }

        return null;
    }

    // MARK: клавиши

    /// <summary>Есть ли в тексте перевод строки: при наборе он становится клавишей Return.</summary>
    private static bool HasNewline(string text) => text.Any(character => character switch {
        '\n' or '\u000B' or '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029' => true,
        _ => false,
    });

    private static Outcome Keyboard(KeyboardInput keys, ElementFacts? focus, GateInput input) {
        if (Staleness(input, needsLookPerAction: false) is { } freshnessError) {
            return Outcome.Deny(freshnessError);
        }

        // Фокус в поле пароля или кода: ни печатать, ни нажимать клавиши там нельзя.
        if (focus is not null && SecureFields.Kind(focus.Attributes) is not null) {
            return Outcome.Deny(SecretRefusal);
        }

        // A text input carries a flag that is true only for a search or address field outside web
        // content. Otherwise, a focused element exposing AXPress counts as a control.
        FocusKind focusKind = focus is { Attributes.IsTextInput: true }
            ? (FocusKind)new FocusKind.TextInput(focus.Attributes.IsSearchOrAddressField && !focus.IsInWebContent)
            : focus is { Attributes: { } attrs } && attrs.Has("AXPress")
                ? new FocusKind.Control()
                : new FocusKind.Other();

        // Действие через элемент в фокусе уже пробовали — клавиши разрешены.
        var fellThrough = focus is not null && input.History.Attempted.Contains(focus.Token);

        IReadOnlyList<KeyChord> chords;
        if (keys is KeyboardInput.Text text) {
            // Поле, которое принимает текст напрямую, заполняют через screen_set_text, а не клавишами.
            if (focus is not null && focus.Attributes.IsTextInput && focus.Attributes.IsEnabled && !fellThrough &&
                (focus.Attributes.Settable & (ElementSettable.Value | ElementSettable.SelectedText)) != 0) {
                // Insert is suggested whenever selected text is settable, even if the value is
                // settable too.
                var mode = focus.Attributes.Settable.HasFlag(ElementSettable.SelectedText) ? "insert" : "replace";
                return Outcome.Deny(ScreenErrorCode.Denied,
                    $"Фокус в поле {focus.Token.Ref}, которое принимает текст напрямую: используйте screen_set_text "
                    + $"с element={focus.Token.Ref} и mode={mode}. "
                    + "Клавиши разрешены, только если запись в поле уже пробовали и она не сработала.");
            }

            // Typed text is reduced to the chords the key policy cares about, and ordinary
            // characters are not checked one by one. Typing "a b\n" into a focused button yields
            // Return, then Space.
            var typed = new List<KeyChord>();

            if (HasNewline(text.Value)) {
                typed.Add(KeyChord.Of(NamedKey.Return, KeyModifiers.None));
            }

            // Пробел на кнопке в фокусе нажимает её.
            if (focusKind is FocusKind.Control && text.Value.Contains(' ')) {
                typed.Add(KeyChord.Of(NamedKey.Space, KeyModifiers.None));
            }

            chords = typed;
        } else if (keys is KeyboardInput.Keys named) {
            chords = named.Chords;
        } else {
            chords = Array.Empty<KeyChord>();
        }

        GateConfirmation? confirmation = null;

        foreach (var chord in chords) {
            // A forbidden chord refuses at once, even after earlier chords asked for confirmation.
            switch (KeyPolicy.Verdict(chord, focusKind)) {
                case KeyVerdict.Forbidden forbidden:
                    return Outcome.Deny(ScreenErrorCode.Denied, forbidden.Reason + " Ассистент его не нажимает.");
                case KeyVerdict.Confirm confirm:
                    // Space или Return на кнопке в фокусе — это нажатие кнопки: его делают через screen_press.
                    if (focusKind is FocusKind.Control && focus is not null && !fellThrough &&
                        chord.Modifiers == 0 && (chord.IsKey(NamedKey.Space) || chord.IsKey(NamedKey.Return))) {
                        return Outcome.Deny(ScreenErrorCode.Denied,
                            "Фокус на элементе " + focus.Token.Ref + ": нажмите его через screen_press с element="
                            + focus.Token.Ref + ", а не клавишей.");
                    }

                    // The first confirmation is kept, unless a later one names an irreversible
                    // kind and the current one does not.
                    if (confirmation is null || (confirmation.Kind is null && confirm.Kind is not null)) {
                        confirmation = new GateConfirmation(confirm.Kind, confirm.Reason);
                    }
                    break;
                default:
                    // Paste only asks when no confirmation is set yet, so a key's own confirmation
                    // takes precedence.
                    if (confirmation is null && !input.ClipboardIsOwn && PasteRule.IsPaste(chord)) {
                        confirmation = new GateConfirmation(null, "Вставка возьмёт из буфера обмена то, что положил туда не ассистент.");
                    }
                    break;
            }
        }

        // Клавиша нажмёт кнопку в фокусе: смысл берётся из подписи кнопки.
        if (confirmation is not null && confirmation.Kind is null && focusKind is FocusKind.Control && focus is not null &&
            Irreversible.Classify(focus.Texts) is { } kind) {
            confirmation = new GateConfirmation(kind, "Клавиша нажмёт элемент в фокусе: действие " + IrreversibleKinds.Consequence(kind) + ".");
        }

        return confirmation is not null ? new Outcome(confirmation, null, ScreenApprovalSource.Mode) : Outcome.Pass;
    }
}
