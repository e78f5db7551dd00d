namespace Zenvivia.Core.Projects;

/// <summary>A toast of the Projects section; each notice has its own id, so dismissing an old one leaves a newer
/// one in place.</summary>
public sealed record Notice(string Text, StatusTone Tone = StatusTone.Success)
{
    public Guid Id { get; } = Guid.NewGuid();
}
