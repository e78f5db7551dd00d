using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenvivia.UI.Chat;

/// <summary>
/// The generated files a conversation shows, fetched once each and kept for the most recent
/// <c>capacity</c> of them, so cards rebuilt for the same file do not download it again.
/// </summary>
public sealed class MediaLibrary(Func<string, Task<byte[]>> fetch, int capacity)
{
	private readonly Dictionary<string, Task<byte[]>> kept = new(StringComparer.Ordinal);
	private readonly LinkedList<string> order = new();
	private readonly object gate = new();

	/// <summary>The content of one file; a failed download is forgotten, so the next load tries again.</summary>
	public MediaContent Content(string fileId, string? contentType = null) =>
		new(fileId, _ => Fetch(fileId)) { ContentType = contentType };

	private async Task<byte[]> Fetch(string fileId)
	{
		Task<byte[]> task;
		lock (gate)
		{
			if (kept.TryGetValue(fileId, out var known))
			{
				order.Remove(fileId);
				task = known;
			}
			else
			{
				task = fetch(fileId);
				kept[fileId] = task;
				if (order.Count >= capacity && order.Last is { } oldest)
				{
					kept.Remove(oldest.Value);
					order.RemoveLast();
				}
			}
			order.AddFirst(fileId);
		}

		try
		{
			return await task.ConfigureAwait(false);
		}
		catch (Exception)
		{
			lock (gate)
			{
				if (kept.TryGetValue(fileId, out var failed) && failed == task)
				{
					kept.Remove(fileId);
					order.Remove(fileId);
				}
			}
			throw;
		}
	}
}
