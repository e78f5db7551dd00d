namespace Zenvivia.UI.Local;

/// <summary>
/// Локальная работа этого компьютера, как её видит интерфейс: состояние с событием о переменах и
/// операции движка в типах интерфейса. Сбой движка, о котором стоит сказать человеку, приходит как
/// <see cref="LocalEnvironmentException"/>.
/// </summary>
public interface ILocalEnvironment
{
    event Action<LocalEnvironmentState>? StateChanged;

    LocalEnvironmentState CurrentState { get; }

    Task StartAsync();

    Task StopAsync();

    Task<WorkspaceFolder> AddFolderAsync(string path);

    Task<string> ValidateFolderAsync(string path);

    Task<WorkspaceFolder> BindFolderAsync(string path, string workspaceId);

    Task RemoveFolderAsync(string workspaceId, bool deletingWorkspace);

    Task SetModeAsync(FolderMode mode, string? workspaceId);

    Task SetNetworkAsync(NetworkAccess? network, string? workspaceId);

    Task SetChatCommandsAsync(bool isOn);

    Task<IReadOnlyList<PermissionRule>> RulesAsync(string workspaceId);

    Task RemoveRuleAsync(string id, string? workspaceId);

    Task AnswerAsync(string requestId, ApprovalAnswer answer);

    Task<IReadOnlyList<CheckpointTurn>> TurnsAsync(string? workspaceId = null);

    Task<IReadOnlyList<TurnFileChange>> ChangesAsync(string turn);

    Task<RollbackReport> RollbackAsync(string turn);

    Task StopAllAsync();

    Task SetScreenLockedAsync(bool locked);

    Task SetScreenCapabilityAsync(bool isOn);
}
