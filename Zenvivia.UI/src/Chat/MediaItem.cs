using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.UI.Chat;

/// <summary>Whether a generated part is a picture or a video.</summary>
public enum MediaItemKind
{
	Image,
	Video,
}

public enum MediaStateKind
{
	Generating,
	Ready,
	Failed,
}

/// <summary>Where a generation stands; a failure carries the hint shown under it.</summary>
public sealed record MediaState(MediaStateKind Kind, string? Hint = null)
{
	public static MediaState Generating { get; } = new(MediaStateKind.Generating);
	public static MediaState Ready { get; } = new(MediaStateKind.Ready);
	public static MediaState Failed(string hint) => new(MediaStateKind.Failed, hint);
}

/// <summary>A generated image or video as the transcript shows it.</summary>
public sealed record MediaItem(string Id, MediaItemKind Kind, MediaState State)
{
	public MediaContent? Content { get; init; }
	public string? FileName { get; init; }
	/// <summary>How to learn the result of a generation still running.</summary>
	public MediaRefresh? Refresh { get; init; }
	public MediaCommand? Retry { get; init; }
	public bool IsGenerating => State.Kind == MediaStateKind.Generating;
}

/// <summary>The bytes of a generated file, fetched on demand; one id is one file.</summary>
public sealed class MediaContent(string id, Func<CancellationToken, Task<byte[]>> load)
{
	public string Id { get; } = id;
	public string? ContentType { get; init; }
	/// <summary>Bytes already at hand, shown without a download.</summary>
	public byte[]? Preloaded { get; init; }
	public Task<byte[]> Load(CancellationToken cancellation) => load(cancellation);
	public override bool Equals(object? obj) => obj is MediaContent other && other.Id == Id;
	public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>Asks once for a generation's outcome: the finished item, or null while it still runs.</summary>
public sealed class MediaRefresh(string id, Func<CancellationToken, Task<MediaItem?>> poll)
{
	public string Id { get; } = id;
	public Task<MediaItem?> Poll(CancellationToken cancellation) => poll(cancellation);
	public override bool Equals(object? obj) => obj is MediaRefresh other && other.Id == Id;
	public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>An action a card offers (retry), named so rebuilt items compare equal.</summary>
public sealed class MediaCommand(string id, Action run)
{
	public string Id { get; } = id;
	public void Run() => run();
	public override bool Equals(object? obj) => obj is MediaCommand other && other.Id == Id;
	public override int GetHashCode() => Id.GetHashCode();
}
