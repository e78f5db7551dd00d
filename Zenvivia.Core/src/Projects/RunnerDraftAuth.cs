namespace Zenvivia.Core.Projects;

/// <summary>How the SSH form signs in.</summary>
public enum RunnerDraftAuth
{
    Password,
    Key,
}
