using System;

namespace Zenvivia.UI.Activity;

/// <summary>
/// Что спросить и как ответить
/// </summary>
public abstract record PermissionRequestKind
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the kinds are exactly
    /// Command, Write, Read and Screen, and every pattern match below covers all of them.
    /// </summary>
    private PermissionRequestKind()
    {
    }

    /// <summary>
    /// Команда в консоли; IsNetworkOpen — открыта ли для неё сеть
    /// </summary>
    public sealed record Command(bool IsNetworkOpen) : PermissionRequestKind;

    /// <summary>
    /// Запись в файл — с предпросмотром того, что изменится
    /// </summary>
    public sealed record Write(FileChange Preview) : PermissionRequestKind;

    /// <summary>
    /// Чтение файла, за которым тянется секрет
    /// </summary>
    public sealed record Read : PermissionRequestKind;

    /// <summary>
    /// Машина хочет нажать или ввести что-то в окне другой программы
    /// </summary>
    public sealed record Screen(string Application, string Window, string Reason) : PermissionRequestKind;
}

/// <summary>
/// Запрос разрешения от tool-а внутри машины. Показывается окном поверх чата.
/// </summary>
public sealed record PermissionRequest(string Id, string Intent, string Command)
{
    /// <summary>
    /// Что за запрос: консоль, запись в файл, чтение секрета или действие в окне программы
    /// </summary>
    public PermissionRequestKind Kind { get; init; } = new PermissionRequestKind.Command(false);

    /// <summary>
    /// Папка для чата, из которого пришла команда
    /// </summary>
    public string Folder { get; init; } = "";

    /// <summary>
    /// Папка чата — та, для которой вышел «дефолт»
    /// </summary>
    public bool IsDefaultFolder { get; init; } = false;

    /// <summary>
    /// Можно ли разрешить «всегда» насовсем
    /// </summary>
    public bool CanAllowAlways { get; init; } = true;

    /// <summary>
    /// Идентификатор чата-хозяина этого запроса (нужен, чтобы на него сослаться из настроек без папки)
    /// </summary>
    public string WorkspaceId { get; init; }

    /// <summary>
    /// Можно ли предложить больше не спрашивать в этом чате
    /// </summary>
    public bool CanStopAsking { get; init; }

    /// <summary>
    /// Действие в окне другой программы
    /// </summary>
    public bool IsScreen => Kind is PermissionRequestKind.Screen;

    /// <summary>
    /// Заголовок окна: подтверждение действия на экране или разрешение
    /// </summary>
    public string Heading { get => IsScreen ? "Нужно подтверждение" : "Нужно разрешение"; }

    /// <summary>
    /// Показывать текст команды
    /// </summary>
    public bool IsCommandText => !IsScreen;

    /// <summary>
    /// Показывать папку запроса
    /// </summary>
    public bool HasFolder { get => !IsScreen; }

    /// <summary>
    /// Строка о папке: по умолчанию или папка чата
    /// </summary>
    public string FolderText
    {
        // This text is built for every kind, including Screen, and HasFolder decides whether it
        // appears. For example, Folder "C:\proj" with IsDefaultFolder false gives "в папке
        // C:\proj".
        get => IsDefaultFolder ? "Папка по умолчанию — " + Folder : "в папке " + Folder;
    }

    /// <summary>
    /// У запроса есть запись о сети
    /// </summary>
    public bool HasNetwork { get => Kind is PermissionRequestKind.Command; }

    /// <summary>
    /// В песочнице сеть открыта — curl и iwr работают
    /// </summary>
    public bool IsNetworkOpen => Kind is PermissionRequestKind.Command c && c.IsNetworkOpen;

    /// <summary>
    /// Для команды сеть закрыта
    /// </summary>
    public bool IsNetworkClosed => Kind is PermissionRequestKind.Command c && !c.IsNetworkOpen;

    /// <summary>
    /// Подпись: сеть открыта или закрыта
    /// </summary>
    public string NetworkText
    {
        // Any kind other than Command reads as "сеть закрыта" here, because IsNetworkOpen is false
        // for them; HasNetwork tells whether the line applies at all.
        get => IsNetworkOpen ? "сеть открыта" : "сеть закрыта";
    }

    /// <summary>
    /// Запрос выглядит как прочтение файла с ключами и паролями
    /// </summary>
    public bool LooksSecret => Kind is PermissionRequestKind.Read;

    /// <summary>
    /// Программа, в окне которой машина хочет действовать
    /// </summary>
    public string ApplicationText
    {
        // Non-screen requests get an empty string. A null Application still yields "в программе ",
        // because string concatenation treats null as empty.
        get => Kind is PermissionRequestKind.Screen s ? "в программе " + s.Application : "";
    }

    /// <summary>
    /// У действия на экране указано окно
    /// </summary>
    public bool HasWindow => Kind is PermissionRequestKind.Screen s && s.Window is { Length: > 0 };

    /// <summary>
    /// Окно, в котором машина хочет действовать
    /// </summary>
    public string WindowText
    {
        // An empty Window still gives "окно «»" here, while HasWindow is false for it, so
        // HasWindow decides whether this text is shown.
        get => Kind is PermissionRequestKind.Screen { Window: not null } s ? "окно «" + s.Window + "»" : "";
    }

    /// <summary>
    /// Зачем машине действие на экране
    /// </summary>
    public string ScreenReason
    {
        get => Kind is PermissionRequestKind.Screen s ? s.Reason : "";
    }

    /// <summary>
    /// Запись в файл, с предпросмотром того, что изменится
    /// </summary>
    public FileChange? Preview => Kind is PermissionRequestKind.Write w ? w.Preview : null;

    /// <summary>
    /// У запроса есть предпросмотр изменений
    /// </summary>
    public bool HasPreview { get => Preview is not null; }

    /// <summary>
    /// Название кнопки: разрешить всегда — в этой папке или во всех чатах без папки
    /// </summary>
    public string AlwaysTitle
    {
        // The title depends only on IsDefaultFolder, while CanAllowAlways governs whether the
        // button is offered.
        get => IsDefaultFolder ? "Всегда разрешать во всех чатах без папки" : "Всегда разрешать в этой папке";
    }

    /// <summary>
    /// Подсказка рядом с кнопкой — для чего она
    /// </summary>
    public string AlwaysHelp
    {
        get => IsDefaultFolder
            ? "Для этого файла в папке по умолчанию разрешение больше не понадобится — в любом чате без папки"
            : "Такая же команда в этой папке больше не будет спрашивать разрешения";
    }

    /// <summary>
    /// This help text is the same for a chat folder and the default folder, unlike StopAskingTitle.
    /// </summary>
    public const string StopAskingHelp = "Включает режим «Самостоятельно в песочнице»: команды идут без вопроса, пишут только в эту папку и не видят каталоги с ключами и паролями. Сеть для них закрыта, пока вы не откроете её в настройках папки.";

    /// <summary>
    /// Название кнопки: не спрашивать в этой папке — или во всех чатах без папки
    /// </summary>
    public string StopAskingTitle { get => StopAskingTitleFor(IsDefaultFolder); }

    /// <summary>
    /// Название кнопки «не спрашивать» для папки по умолчанию или папки чата
    /// </summary>
    public static string StopAskingTitleFor(bool isDefaultFolder) =>
        isDefaultFolder ? "Не спрашивать о командах в чатах без папки" : "Не спрашивать о командах в этой папке";
}

/// <summary>
/// Окно со вопросом разрешения: что спросили, чего просят, кнопки ответа.
/// Ответ уходит в переданный при создании обработчик.
/// </summary>
public sealed class PermissionPrompt
{
    /// <summary>
    /// This is assigned only in the constructor, and every call to Decide forwards to it, so
    /// repeated calls pass on repeated answers.
    /// </summary>
    Action<PermissionDecision> decide;

    /// <summary>
    /// Новый вопрос: что спросили и как отвечать.
    /// </summary>
    public PermissionPrompt(PermissionRequest request, Action<PermissionDecision> decide)
    {
        // There is no null check, so with a null handler Decide throws NullReferenceException.
        this.decide = decide;
        // The request is fixed for the prompt's lifetime, because Request has no setter.
        Request = request;
    }

    /// <summary>
    /// Вопрос и кнопки под него в окне.
    /// </summary>
    public PermissionRequest Request { get; }

    /// <summary>
    /// Отдать ответ пользователя на этот вопрос.
    /// </summary>
    /// <param name="decision">Что пользователь ответил на вопрос.</param>
    public void Decide(PermissionDecision decision) => decide(decision);
}
