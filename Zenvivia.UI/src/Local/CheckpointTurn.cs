/*
 * Immutable record tying a checkpoint identifier to a turn and a workspace.
 */
namespace Zenvivia.UI.Local;

public sealed record CheckpointTurn(string Id, string TurnId, string WorkspaceId);
