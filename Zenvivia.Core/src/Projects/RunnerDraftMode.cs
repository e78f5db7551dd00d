namespace Zenvivia.Core.Projects;

/// <summary>How a machine is added: over SSH (the server installs the runner) or by address and token.</summary>
public enum RunnerDraftMode
{
    Ssh,
    Address,
}
