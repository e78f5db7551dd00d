namespace Zenvivia.Core.Customization;

/// <summary>
/// One attached input a product requires before it can be installed.
/// </summary>
public abstract record ProductInput
{
    /// <summary>
    /// Instance folder whose chosen path is stored under <c>EnvKey</c>.
    /// </summary>
    public sealed record Instance(string EnvKey) : ProductInput;

    /// <summary>
    /// Plain folder whose chosen path is stored under <c>EnvKey</c>.
    /// </summary>
    public sealed record Folder(string EnvKey) : ProductInput;

    /// <summary>
    /// Folder inside a cloud-sync location, stored under <c>EnvKey</c>, with the
    /// cloud location stored under <c>CloudEnvKey</c>.
    /// </summary>
    public sealed record CloudFolder(string EnvKey, string CloudEnvKey) : ProductInput;

    /// <summary>
    /// A token value to prompt for; <see cref="RequiresUrl"/> asks for a
    /// companion URL as well.
    /// </summary>
    public sealed record Token(bool RequiresUrl) : ProductInput;

    /// <summary>
    /// A secret acquired in the way given by <see cref="Form"/>.
    /// </summary>
    public sealed record Secret(SecretForm Form) : ProductInput;
}
