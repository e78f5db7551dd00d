/*
 * Reads a project's container list from JSON. List requires a services array, parses each element
 * with FromJson and drops elements that yield null, so one unusable entry does not fail the whole
 * list. Each service's ports are read the same way through ServicePort.FromJson, keeping only
 * those that parse.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

public sealed record ProjectService(string Name, string Service)
{
    private readonly ValueList<ServicePort> ports = [];

    public string State { get; init; } = "running";

    public string Status { get; init; } = "";

    public string Health { get; init; } = "";

    public IReadOnlyList<ServicePort> Ports
    {
        get => ports;
        init => ports = ValueList.From(value);
    }

    public string Id => Name;

    public static ProjectService? FromJson(JsonNode? json)
    {
        // The service key falls back to name, so an entry with only a name still parses. If
        // neither is non-blank, the entry is dropped.
        var service = JsonReading.NonBlank(Json.At(json, "service")) ?? JsonReading.NonBlank(Json.At(json, "name"));
        if (service is null)
        {
            return null;
        }
        return new(JsonReading.NonBlank(Json.At(json, "name")) ?? service, service)
        {
            // A missing state becomes empty here, not the "running" default, which applies only
            // when the record is built directly.
            State = Json.Str(Json.At(json, "state")) ?? "",
            Status = Json.Str(Json.At(json, "status")) ?? "",
            Health = Json.Str(Json.At(json, "health")) ?? "",
            Ports = Json.Arr(Json.At(json, "ports")).Select(ServicePort.FromJson).OfType<ServicePort>().ToArray(),
        };
    }

    /// <summary>
    /// The project's containers — GET <c>/projects/{id}/services</c>. A missing
    /// or non-list <c>services</c> is malformed.
    /// </summary>
    public static IReadOnlyList<ProjectService> List(JsonNode? json)
    {
        if (Json.At(json, "services") is not JsonArray containersJson)
        {
            throw ApiException.Malformed();
        }
        return containersJson.Select(FromJson).OfType<ProjectService>().ToArray();
    }
}
