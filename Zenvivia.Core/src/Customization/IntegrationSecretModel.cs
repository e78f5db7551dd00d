/*
 * Describe how an integration's secret fields are presented: selectable options, the control kind
 * used to edit a value, and help links.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record SecretOption(string Value, string Label)
{
    /// <summary>
    /// The option's value doubles as its identifier.
    /// </summary>
    public string Id => Value;
}

public sealed record SecretControl
{
    /// <summary>
    /// The constructor is private, so only Text, Toggle and Choice can create controls; the Is
    /// properties compare Kind against these three strings.
    /// </summary>
    private SecretControl(string kind, IReadOnlyList<SecretOption> options = null)
    {
        Kind = kind;
        Options = Values.List(options);
    }

    public static SecretControl Text { get; } = new("text");
    public static SecretControl Toggle { get; } = new("toggle");
    public string Kind { get; }
    public IReadOnlyList<SecretOption> Options { get; }

    public static SecretControl Choice(IReadOnlyList<SecretOption> options) => new("choice", options);

    public bool IsText => Kind == "text";
    public bool IsToggle => Kind == "toggle";
    public bool IsChoice => Kind == "choice";
}

public sealed record SecretLink(string Label, string Url = null, bool UsesHelpUrl = false);
