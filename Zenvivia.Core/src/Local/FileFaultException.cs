using System.Diagnostics.CodeAnalysis;

namespace Zenvivia.Core.Local;

/// <summary>
/// Ошибка файловой системы с видом неполадки.
/// </summary>
internal sealed class FileFaultException : Exception
{
    public FileFaultException(FileFault fault, string text) : base(text)
    {
        Fault = fault;
        Text = text;
    }

    public FileFault Fault { get; }

    /// <summary>Текст ошибки для показа пользователю.</summary>
    public string Text { get; }

    /// <summary>Приводит исключение к ошибке файловой системы.</summary>
    public static FileFaultException From(Exception error) => error switch
    {
        FileFaultException fault => fault,
        FileNotFoundException or DirectoryNotFoundException => new FileFaultException(FileFault.NotFound,
            "нет такого файла или каталога"),
        UnauthorizedAccessException => new FileFaultException(FileFault.AccessDenied, error.Message),
        _ => new FileFaultException(FileFault.Other, error.Message),
    };

    /// <summary>Относится ли исключение к файловой системе.</summary>
    public static bool IsFileSystem(Exception error) => error is
        IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException
        or FileFaultException;
}
