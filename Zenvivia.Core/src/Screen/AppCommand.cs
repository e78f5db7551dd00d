/*
 * AppCommand bundles a named command, its summary, ordered parameters, its effect and an internal
 * implementation kind. It can only be built inside the assembly, and Signature gives a readable
 * call form.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

public sealed record AppCommand
{
    private readonly ValueList<AppCommandParameter> parameters = [];

    internal AppCommand(
        string name,
        string summary,
        AppCommandParameter[] parameters,
        AppCommandEffect effect,
        AppCommandImplementation implementation)
    {
        Name = name;
        Summary = summary;
        this.parameters = ValueList.From(parameters);
        Effect = effect;
        Implementation = implementation;
    }

    public string Name { get; }
    public string Summary { get; }
    public IReadOnlyList<AppCommandParameter> Parameters => parameters;
    public AppCommandEffect Effect { get; }
    internal AppCommandImplementation Implementation { get; }

    /// <summary>
    /// With no parameters the signature is just the name; a command named open with parameters url
    /// and tab gives open(url, tab).
    /// </summary>
    public string Signature => Parameters.Count == 0
        ? Name
        : Name + "(" + string.Join(", ", Parameters.Select(parameter => parameter.Name)) + ")";
}
