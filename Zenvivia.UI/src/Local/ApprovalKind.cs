namespace Zenvivia.UI.Local;

/// <summary>
/// Что именно человек одобряет: выполнение команды, запись файла или чтение.
/// </summary>
public abstract record ApprovalKind
{
    /// <summary>
    /// The private constructor allows only the nested records to derive, so Command, Write and Read
    /// are the complete set of kinds.
    /// </summary>
    private ApprovalKind()
    {
    }

    /// <summary>Выполнение команды.</summary>
    public sealed record Command : ApprovalKind;

    /// <summary>
    /// <paramref name="Before"/> <c>null</c> — файла не было (он и есть контекст: обязательная
    /// «новая ли папка?»). <paramref name="After"/> <c>null</c> — удалится.
    /// </summary>
    public sealed record Write(byte[]? Before, byte[]? After) : ApprovalKind;

    /// <param name="LooksSecret">Путь похож на секретный (<c>.env</c>, <c>*.pem</c>, <c>~/.ssh</c>).</param>
    public sealed record Read(bool LooksSecret) : ApprovalKind;
}
