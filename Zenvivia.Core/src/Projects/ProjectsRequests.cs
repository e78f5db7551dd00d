namespace Zenvivia.Core.Projects;

/// <summary>Builders and readers shared by the project surfaces.</summary>
internal static class ProjectsRequests
{
    /// <summary>The clamped query pair for a page number.</summary>
    public static KeyValuePair<string, string> Page(int number) => new(
        "page", System.Math.Max(1, number).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A named query parameter.</summary>
    public static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>An invariant-culture number, as a query parameter.</summary>
    public static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Reads the chat list array, throwing <see cref="ApiException"/> otherwise.</summary>
    public static IReadOnlyList<ProjectChat> ChatList(System.Text.Json.Nodes.JsonNode json)
    {
        // Only a top-level array is accepted. Any other shape throws rather than reading as an
        // empty list.
        if (json is not System.Text.Json.Nodes.JsonArray array)
        {
            throw ApiException.Malformed();
        }

        // Entries that ProjectChat.FromJson maps to null are skipped, and the rest keep their
        // reply order.
        return array.Select(ProjectChat.FromJson).OfType<ProjectChat>().ToList();
    }

    /// <summary>Calls an endpoint whose body the caller ignores (pins, deletions, withdrawal)
    /// while still enforcing the success envelope.</summary>
    public static async Task DiscardAsync(this ApiClient api, ApiRequest request, CancellationToken cancellation)
        => _ = await api.DataAsync(request, cancellation).ConfigureAwait(false);
}
