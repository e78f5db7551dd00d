namespace Zenvivia.Core;

/// <summary>Что именно ответила страница описания актива, обращаясь за ключом.</summary>
public abstract record LicenseAnswer
{
    /// <summary>
    /// The private constructor means no type outside this record can derive from it, so Issued,
    /// None and Unavailable are the only answers.
    /// </summary>
    private LicenseAnswer()
    {
    }

    /// <summary>Страница отдала описание актива.</summary>
    public sealed record Issued(string Text) : LicenseAnswer;

    /// <summary>Страница ответила: ключ для этого актива не записан.</summary>
    public sealed record None : LicenseAnswer;

    /// <summary>Ответа нет: сети нет, время ожидания вышло или сервер ответил не страницей.</summary>
    public sealed record Unavailable : LicenseAnswer;
}
