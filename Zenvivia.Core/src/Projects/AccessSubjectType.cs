namespace Zenvivia.Core.Projects;

/// <summary>Who a project grant is for (wire "user", "company", "organization"); organization grants are the
/// legacy company-wide ones.</summary>
public enum AccessSubjectType
{
    User,
    Company,
    Organization,
}
