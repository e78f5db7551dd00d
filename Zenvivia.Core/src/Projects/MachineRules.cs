/*
 * Decides whether a runner machine can run sandboxed code, and if it can't, which reason text to
 * show. It also narrows workspace summaries to one project's sandbox workspaces on a given runner,
 * and builds length-limited workspace names with a numbered suffix for repeat attempts.
 */
namespace Zenvivia.Core.Projects;

public static class MachineRules
{
    public const int WorkspaceNameLimit = 120;
    public const int WorkspaceNameAttempts = 5;
    public const string NameTakenCode = "workspace_name_taken";
    public const string DeviceKind = "device";
    public const string OtherComputerReason = "Папку для проекта выбирают в Нейроключе на том компьютере";

    /// <summary>
    /// The checks run in a fixed order. Missing or disabled capabilities, or no sandbox runtime,
    /// come first, then provisioning state, then connection status. Null is returned only when the
    /// runner is online and every earlier check passes.
    /// </summary>
    public static string? UnavailableReason(Runner runner, CodeCapabilities? capabilities) =>
        capabilities is not { IsEnabled: true } ||
        !capabilities.Runtimes.Contains("sandbox") ? "Выполнение кода недоступно" :
        runner.ProvisionStatus == "running" ? "Машина подключается" :
        runner.ProvisionStatus == "failed" ? "Не удалось подключить машину" :
        runner.Status switch
        {
            "online" => null,
            "unknown" => "Подключение не проверено",
            _ => "Машина недоступна"
        };

    /// <summary>
    /// A null runnerId matches only workspaces whose EffectiveRunnerId is also null.
    /// </summary>
    public static IReadOnlyList<WorkspaceSummary> Workspaces(
        IReadOnlyList<WorkspaceSummary> all,
        string projectId,
        string? runnerId) => all.Where(summary => summary.Workspace.ProjectId == projectId &&
            summary.Workspace.IsSandbox && summary.Workspace.EffectiveRunnerId == runnerId).ToList();

    public static string WorkspaceName(string runnerName, string? projectName, int attempt = 0)
    {
        // Attempt 0 or less adds no suffix. Attempt 2 adds " (3)", so the base name is cut to a
        // limit of 120 − 4 = 116 before the suffix is appended.
        string suffix = attempt <= 0 ? "" : string.Create(
            System.Globalization.CultureInfo.InvariantCulture, $" ({attempt + 1})");
        return ProjectsText.Prefix(projectName is { } name ? runnerName + " · " + name : runnerName,
            WorkspaceNameLimit - suffix.Length) + suffix;
    }
}
