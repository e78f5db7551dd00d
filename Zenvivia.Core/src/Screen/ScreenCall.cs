using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Screen;

/// <summary>Кто хочет вызвать экранный орган.</summary>
public sealed record ScreenCallActor(string Type, string Id);

/// <summary>
/// Один вызов экранного органа.
/// </summary>
public sealed record ScreenCall(string Id, ScreenRequest Request)
{
    /// <summary>Кто хочет вызвать.</summary>
    public ScreenCallActor Actor { get; init; }
    /// <summary>
    /// ChatId and TurnId are not required, so they stay null when an object initializer leaves them
    /// out.
    /// </summary>
    public string ChatId { get; init; }
    public string TurnId { get; init; }
    public System.DateTimeOffset? Deadline { get; init; }
    public bool SkipsConfirmations { get; init; }
}
