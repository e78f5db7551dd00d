using System.Text.RegularExpressions;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Fixed voice phrases and the local phrase matching for voice requests that do not call the model.
/// </summary>
public static class VoicePhrases
{
    /// <summary>Spoken once when the voice mode is switched on.</summary>
    public const string Activation = "Голосовой режим Нейроключа активирован.";

    /// <summary>Spoken after a recognized command is handed to the orchestration.</summary>
    public const string Acknowledgement = "Будет сделано.";

    /// <summary>Spoken when the user asks the service to explain itself: the explanation
    /// reads in the chat, so the voice layer only acknowledges it.</summary>
    public const string ExplainAcknowledgement = "Сейчас расскажу.";

    /// <summary>Said when a request needs the regular chat rather than the voice layer.</summary>
    public const string OrchestrationUnavailable =
        "Для этого нужен обычный чат — задайте вопрос там, и я всё сделаю.";

    /// <summary>Said when the user asks to show something in a desktop window, which is not
    /// available yet.</summary>
    public const string ShowUnavailable = "Показать это окном в приложении для компьютера пока нельзя.";

    /// <summary>A window-management phrase when Zenvivia's window is not open.</summary>
    public const string NoWindow = "Окно не открыто.";

    /// <summary>Any request to act or show: show, open, find, check, run, send, translate…</summary>
    private static readonly Regex Action = Pattern(
        @"(^|[\s,.!?—-])(покажи|открой|найди|узнай|посмотри|проверь|запусти|сделай|собери|включи|выключи|выведи|сравни|поищи|выясни|подготовь|создай|отправь|переведи|посчитай|рассчитай|построй|нарисуй|сгенерируй|сними|закрой|убери|спрячь|сверни|скажи|попроси|передай)(те)?(?=$|[\s,.!?…])");

    /// <summary>Whether the text mentions the window or the screen at all.</summary>
    private static readonly Regex AboutWindow = Pattern(@"окн|окош|экран");

    /// <summary>A request to explain or give an example of something in the chat.</summary>
    private static readonly Regex Explain = Pattern(
        @"(^|[\s,.!?—-])(расскажи|объясни|опиши|поясни)(те)?(?=$|[\s,.!?…])|что\s+ты\s+(умеешь|можешь)|кто\s+ты");

    /// <summary>The service capability question, anchored at both ends: a
    /// longer sentence naming the same topic is a real question for the model.</summary>
    private static readonly Regex About = Pattern(
        @"^\s*(а\s+)?(что\s+ты\s+(умеешь|можешь)(\s+делать)?|расскажи\s+о\s+себе|кто\s+ты|что\s+(умеет|может)\s+нейроключ|чем\s+(ты\s+)?можешь\s+помочь|какие\s+(у\s+тебя|в\s+нейроключе|есть)\s+(функции|возможности)|что\s+ты\s+за\s+(ассистент|помощник|бот))\s*[?!.…]*\s*$");

    /// <summary>Hiding the open window, anchored to the start of the phrase.</summary>
    private static readonly Regex Close = Pattern(@"^\s*(закрой|убери|спрячь|сверни)(те)?(?=$|[\s,.!?…])");

    /// <summary>Window-management events in priority order; the first matching phrase wins.</summary>
    private static readonly (VoiceLocalEvent Event, Regex Phrase)[] WindowRules =
    [
        (VoiceLocalEvent.Full, Pattern(@"(на|во)\s+весь\s+экран|разверн")),
        (VoiceLocalEvent.Reset, Pattern(@"верни|как\s+было|обычн|сбрось|по\s+умолчанию")),
        (VoiceLocalEvent.Center, Pattern(@"центр")),
        (VoiceLocalEvent.Left, Pattern(@"(подвинь|сдвинь|перенеси|передвинь|перемести|двинь|поставь).*?(влево|левее|налево)")),
        (VoiceLocalEvent.Right, Pattern(@"(подвинь|сдвинь|перенеси|передвинь|перемести|двинь|поставь).*?(вправо|правее|направо)")),
        (VoiceLocalEvent.Up, Pattern(@"(подвинь|сдвинь|перенеси|передвинь|перемести|двинь|подними|поставь).*?(вверх|выше|наверх)")),
        (VoiceLocalEvent.Down, Pattern(@"(подвинь|сдвинь|перенеси|передвинь|перемести|двинь|опусти|поставь).*?(вниз|ниже)")),
        (VoiceLocalEvent.Smaller, Pattern(@"уменьш|меньше|поменьше|сожми|сузь|мельче")),
        (VoiceLocalEvent.Wider, Pattern(@"шире|пошире|растяни\s+(в\s+)?ширин")),
        (VoiceLocalEvent.Taller, Pattern(@"выше|повыше|длиннее|вытяни|растяни\s+(в\s+)?высот")),
        (VoiceLocalEvent.Larger, Pattern(@"расшир|увелич|больше|побольше|крупнее|растяни"))
    ];

    /// <summary>A conjunction joining two requests in one utterance.</summary>
    private static readonly Regex Conjunction = Pattern(@"(^|\s)(и|а|потом|затем|после)(\s|$)");

    /// <summary>Any request for action, however it is phrased for the service.</summary>
    public static bool IsAction(string text) => Action.IsMatch(text);

    /// <summary>Whether the user is asking the service to explain or give an example.</summary>
    public static bool IsExplain(string text) => Explain.IsMatch(text);

    /// <summary>Whether the user is asking what the service is and what it can do.</summary>
    public static bool IsAbout(string text) => About.IsMatch(text);

    /// <summary>Whether the user said to hide the open window.</summary>
    public static bool IsClose(string text) => Close.IsMatch(text);

    /// <summary>The window-management event asked for or described, in priority order,
    /// only when the text is about the window at all.</summary>
    public static VoiceLocalEvent? WindowEvent(string text)
    {
        // Most rules match everyday words such as "больше", "выше" or "центр". Without this gate,
        // any sentence containing them would move or resize the window.
        if (!AboutWindow.IsMatch(text))
        {
            return null;
        }

        // Order resolves overlapping stems. "растяни в ширину" must reach Wider before Larger's
        // bare "растяни", and "подними выше" must reach Up before Taller's "выше". Reordering
        // changes which event such phrases produce.
        foreach (var (candidate, phrase) in WindowRules)
        {
            // The move rules need the verb before the direction, with anything in between, so
            // "окно левее" alone gets no event.
            if (phrase.IsMatch(text))
            {
                return candidate;
            }
        }

        // The window or screen is mentioned, but no rule names a movement or size.
        return null;
    }

    /// <summary>A pure command has at most six words and no conjunction joining it to
    /// another request.</summary>
    public static bool IsPureCommand(string text) =>
        text.Split(null as char[], System.StringSplitOptions.RemoveEmptyEntries).Length <= 6 &&
        !Conjunction.IsMatch(text);

    /// <summary>
    /// Every pattern is built once into a static field. CultureInvariant keeps case folding,
    /// Cyrillic included, independent of the current thread culture.
    /// </summary>
    private static Regex Pattern(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
