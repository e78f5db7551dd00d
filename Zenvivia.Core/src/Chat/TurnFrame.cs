using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>One frame of an assistant turn's stream: the decoded event and the daemon's ack id.</summary>
public sealed record TurnFrame(TurnEvent Event, string? Id = null);
