using System.IO;
using System.Linq;

namespace Zenvivia.Core.Knowledge;

/// <summary>Тексты ошибок раздела знаний для показа пользователю.</summary>
public static class KnowledgeErrorText
{
    /// <summary>
    /// Сбой соединения описывается своим текстом; русское сообщение сервера показывается как есть, иначе к запасному тексту
    /// добавляется пояснение по коду ответа; затем истёкший вход и ошибки чтения или записи файла.
    /// </summary>
    public static string Describe(Exception error, string fallback) => error switch
    {
        ApiException { Connection: { } connection } => ConnectionFailures.Message(connection),
        ApiException { Server: { } server } => server.Message.Any(letter => letter is >= '\u0400' and <= '\u04FF')
            ? server.Message
            : server.Status switch
            {
                413 => "Файл слишком большой.",
                >= 502 and <= 504 => fallback + ". Сервис временно недоступен, повторите попытку позже.",
                _ => fallback,
            },
        SignedOutException => "Вход истёк. Войдите заново.",
        IOException or UnauthorizedAccessException => fallback + ". Не удалось прочитать или записать файл на диске.",
        _ => fallback,
    };

    /// <summary>Отмена операции не показывается пользователю как ошибка.</summary>
    public static bool IsCancellation(Exception error) => error is OperationCanceledException;
}
