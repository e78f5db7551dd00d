namespace Zenvivia.UI.Customization;

// Контент выбранного в дереве файла: текстовые исходники (md и расширения из
// TextExtensions) отдаются строкой, изображения — байтами, прочий файл
// считается двоичным, а загрузка и отказ сервера — отдельными состояниями.
internal abstract record SkillFileContent
{
    public sealed record Text(string Value) : SkillFileContent;
    public sealed record Image(byte[] Data) : SkillFileContent;
    /// <summary>
    /// Holds no bytes, because binary files are not fetched for viewing.
    /// </summary>
    public sealed record Binary : SkillFileContent;
    /// <summary>
    /// Shown while a text or image request is in flight.
    /// </summary>
    public sealed record Loading : SkillFileContent;
    public sealed record Failed(string Message) : SkillFileContent;
}
