using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Zenvivia.UI.Chat;

/// <summary>
/// What a media card does with a generated file: open it in the system's viewer, save it where the
/// user picks, or copy it. <see cref="Platform"/> does it through the window's own services.
/// </summary>
public class MediaActions
{
	public static MediaActions Platform { get; } = new();

	/// <summary>Writes the file to a temporary folder and hands it to the system's viewer.</summary>
	public virtual async Task Open(Visual origin, byte[] data, string name)
	{
		if (TopLevel.GetTopLevel(origin) is not { } top)
			return;
		var path = await Temporary(data, name);
		await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
	}

	/// <summary>Asks where to save and writes the file there; a cancelled dialog saves nothing.</summary>
	public virtual async Task Save(Visual origin, byte[] data, string name)
	{
		if (TopLevel.GetTopLevel(origin) is not { } top)
			return;
		var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			SuggestedFileName = name,
			DefaultExtension = Path.GetExtension(name).TrimStart('.'),
		});
		if (file is null)
			return;
		await using var stream = await file.OpenWriteAsync();
		await stream.WriteAsync(data);
	}

	/// <summary>A picture goes to the clipboard as a picture, anything else as the file.</summary>
	public virtual async Task Copy(Visual origin, byte[] data, string name, MediaItemKind kind)
	{
		if (TopLevel.GetTopLevel(origin) is not { Clipboard: { } clipboard } top)
			return;
		if (kind == MediaItemKind.Image && MediaPictures.Decode(data) is { } picture)
		{
			await clipboard.SetBitmapAsync(picture);
			return;
		}
		if (await top.StorageProvider.TryGetFileFromPathAsync(await Temporary(data, name)) is { } file)
			await clipboard.SetFileAsync(file);
	}

	private static async Task<string> Temporary(byte[] data, string name)
	{
		var folder = Directory.CreateTempSubdirectory("zenvivia-media-").FullName;
		var path = Path.Combine(folder, Path.GetFileName(name));
		await File.WriteAllBytesAsync(path, data);
		return path;
	}
}

/// <summary>The file name a generated part is offered under.</summary>
public static class MediaFile
{
	/// <summary>From the content type when known, else from the bytes' own signature.</summary>
	public static string Name(byte[]? data, string? contentType, MediaItemKind kind)
	{
		var extension = contentType?.Split(';')[0].Trim().ToLowerInvariant() switch
		{
			"image/png" => "png",
			"image/jpeg" or "image/jpg" => "jpg",
			"image/webp" => "webp",
			"image/gif" => "gif",
			"video/mp4" => "mp4",
			"video/webm" => "webm",
			"video/quicktime" => "mov",
			_ => Sniff(data) ?? (kind == MediaItemKind.Video ? "mp4" : "png"),
		};
		return (kind == MediaItemKind.Video ? "video." : "image.") + extension;
	}

	private static string? Sniff(byte[]? data) => data switch
	{
		[0x89, 0x50, 0x4E, 0x47, ..] => "png",
		[0xFF, 0xD8, 0xFF, ..] => "jpg",
		[0x47, 0x49, 0x46, ..] => "gif",
		[0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "webp",
		[_, _, _, _, 0x66, 0x74, 0x79, 0x70, ..] => "mp4",
		_ => null,
	};
}

/// <summary>Pictures decoded for display.</summary>
public static class MediaPictures
{
	/// <summary>The bytes as a bitmap, or null when they are no picture this machine can read.</summary>
	public static Bitmap? Decode(byte[] data)
	{
		try
		{
			using var stream = new MemoryStream(data);
			return new Bitmap(stream);
		}
		catch (Exception)
		{
			return null;
		}
	}
}
