using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Единое терминальное событие турна. Испускается ОДИН раз в конце:
/// успех, отказ или отсечённое решение — одна форма, одна задача.
/// </summary>
public abstract record TurnEnd
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the set of outcomes stays
    /// closed.
    /// </summary>
    private TurnEnd()
    {
    }

    public sealed record Completed : TurnEnd;

    public sealed record Cancelled : TurnEnd;

    public sealed record Duplicate : TurnEnd;

    public sealed record Accepted(string RunId, string MessageId) : TurnEnd;

    public sealed record AwaitingConfirmation : TurnEnd
    {
        private readonly JsonContent window;

        public AwaitingConfirmation(JsonNode window)
        {
            this.window = new JsonContent(window);
        }

        public JsonNode Window => window.Node;
    }

    /// <summary>
    /// Accepted counts as a repeat here, just like Duplicate.
    /// </summary>
    public bool IsRepeatOutcome => this is Duplicate or Accepted;
}
