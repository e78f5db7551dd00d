/*
 * Keeps outgoing packets on disk as one JSON file per packet, named by its id, until they are
 * delivered or expire. Enqueue builds a sortable id, writes the file and returns the item. Pending
 * reads every file back in id order, deleting expired or unreadable ones. Remove deletes a
 * delivered item's file. One lock serialises all three, so the sequence counter and directory
 * scans never interleave.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// Исходящий пакет, который устройству по какой-то причине не удалось доставить сразу, —
/// до доставки лежит в папке данных под своим именем.
/// </summary>
internal sealed record OutboxItem(
    string Id,
    string Text,
    DateTimeOffset ExpiresAt
) {
    /// <summary>
    /// FromJson reads back the same three keys; expires_at is stored as Unix seconds, not as a date
    /// string.
    /// </summary>
    public JsonObject Json => new () {
        [ "id" ] = Id,
        [ "text" ] = Text,
        [ "expires_at" ] = UnixTime.Seconds( ExpiresAt )
    };
    /// <summary>
    /// If any of the three values comes back null, the result is null, and Pending then deletes
    /// that file instead of returning it.
    /// </summary>
    public static OutboxItem? FromJson( JsonNode node ) {
        string? id = Zenvivia.Core.Json.Str( Zenvivia.Core.Json.At( node, "id" ) );
        string? text = Zenvivia.Core.Json.Str( Zenvivia.Core.Json.At( node, "text" ) );
        double? exp = WireJson.Number( Zenvivia.Core.Json.At( node, "expires_at" ) );
        return id is null || text is null || exp is null ? null : new OutboxItem( id, text, UnixTime.From( exp.Value ) );
    }
}

internal sealed class Outbox {
    private string directory;

    private readonly Lock gate;
    /// <summary>
    /// Counts per Outbox instance, starting from zero, so the first id gets 000001; it only orders
    /// items enqueued within the same millisecond.
    /// </summary>
    private int sequence;

    public Outbox( string directory ) {
        this.directory = directory;
        gate = new Lock();
    }

    public OutboxItem Enqueue( string text, DateTimeOffset expiresAt, DateTimeOffset? now = null ) {
        using Lock.Scope _ = gate.EnterScope();
        sequence++;

        // Example: now at Unix second 5.25 gives ms 5250, and with sequence 1 the id begins
        // 0000000005250-000001- followed by an upper-case GUID.
        long ms = (long) ( UnixTime.Seconds( now ?? DateTimeOffset.UtcNow ) * 1000d );
        string id = string.Create( CultureInfo.InvariantCulture, $"{ms:D13}-{sequence:D6}-{Guid.NewGuid().ToString().ToUpperInvariant()}" );
        OutboxItem item = new ( id, text, expiresAt );
        // The file name is just the id plus .json, which lets Remove find the file from the item
        // alone.
        LocalStorage.Write( item.Json, FilePath( id ) );
        return item;
    }

    public IReadOnlyList<OutboxItem> Pending( DateTimeOffset? now = null ) {
        DateTimeOffset time = now ?? DateTimeOffset.UtcNow;
        using Lock.Scope _ = gate.EnterScope();

        List<OutboxItem> items = [];
        // A missing directory means nothing was ever enqueued; an empty list is returned and
        // nothing is created.
        if (!Directory.Exists( directory )) return items;

        List<string> names;
        try {
            // The zero-padded millisecond and sequence prefixes make an ordinal sort of names
            // match enqueue order.
            names = [.. Directory.EnumerateFiles( directory, "*.json" ).OrderBy( path => Path.GetFileName( path ), StringComparer.Ordinal )];
        } catch (Exception error) when ( error is IOException or UnauthorizedAccessException ) {
            return items;
        }
        foreach (string path in names) {
            OutboxItem? item = null;
            try {
                item = LocalStorage.Read( path, OutboxItem.FromJson );
            } catch (LocalStorageException) {
            }
            // An item whose expiry equals the current time already counts as expired, and its file
            // is removed along with unreadable ones.
            if (item is null || item.ExpiresAt <= time) Delete( path );
            else items.Add( item );
        }
        return items;
    }

    public void Remove( OutboxItem item ) {
        using Lock.Scope _ = gate.EnterScope();
        Delete( FilePath( item.Id ) );
    }

    /// <summary>
    /// Failures are swallowed, so a file that cannot be deleted now is simply found again by the
    /// next Pending.
    /// </summary>
    private static void Delete( string path ) {
        try {
            File.Delete( path );
        } catch (Exception error) when ( error is IOException or UnauthorizedAccessException ) {
        }
    }

    private string FilePath( string id ) => Path.Combine( directory, id + ".json" );
}
