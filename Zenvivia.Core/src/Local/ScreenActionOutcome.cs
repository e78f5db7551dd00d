namespace Zenvivia.Core.Local;

using System.Text.Json.Nodes;

/// <summary>Что выполнил экран и что показать модели.</summary>
public sealed record ScreenActionOutcome(
    ActionOutcome<JsonNode> Result,
    ScreenActionReport Report)
{
    /// <summary>Результат без описания экрана.</summary>
    public ScreenActionOutcome(ActionOutcome<JsonNode> result) :
        this(result, new ScreenActionReport())
    {
    }
}
