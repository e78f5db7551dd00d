namespace Zenvivia.Core;

/// <summary>Role names the server gives a person in an organisation.</summary>
public static class OrganizationRoles
{
    /// <summary>The role of a person the server names none for.</summary>
    public const string Student = "student";
}
