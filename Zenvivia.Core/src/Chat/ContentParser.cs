/*
 * Turns a raw chat message into a MessageContent by running a fixed series of extraction passes
 * over the text held as UTF-8 bytes. Each pass scans the current bytes, records what it finds
 * (reasoning steps, media artifacts, attachments, agent, pause and activity blocks, file links)
 * into the instance lists, and then rebuilds the array without the matched ranges. Because every
 * pass rewrites bytes, the order in Run matters: each pass sees only what earlier passes left.
 * When streaming, markup that is still being written at the tail is hidden rather than shown as
 * literal text. The remaining bytes, with surrounding whitespace trimmed, become the message text.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Single-use: Run rewrites bytes and appends to the lists, so a second call would work on the text
/// and lists the first call left behind.
/// </summary>
sealed class ContentParser
{
	private const byte LessThan = 60;
	private const byte GreaterThan = 62;
	private const byte Quote = 34;
	private const byte Newline = 10;
	private const byte CarriageReturn = 13;
	private const byte OpenBracket = 91;
	private const byte CloseBracket = 93;
	private const byte CloseParenthesis = 41;
	private const byte Slash = 47;
	private const byte Percent = 37;
	/// <summary>
	/// Shortest run of base64-like bytes that PayloadStart and TextAfterDanglingPayload treat as a
	/// leftover encoded payload.
	/// </summary>
	private const int PayloadMinimumLength = 16;
	/// <summary>
	/// Caps both the backward scan from a link to its '[' and the length of an encoded file name,
	/// in bytes.
	/// </summary>
	private const int FileLinkPartLimit = 1024;
	/// <summary>
	/// Number of characters, not bytes, that LabelLength looks back for a download label before a
	/// file link.
	/// </summary>
	private const int FileLinkLabelWindow = 48;
	/// <summary>
	/// Regex character class of line terminators, spliced into the two label patterns below.
	/// </summary>
	private const string LineBreak = @"[\n\v\f\r\u0085\u2028\u2029]";
	private readonly bool isStreaming;
	private readonly List<ReasoningStep> reasoning = new();
	private readonly List<ContentAttachment> attachments = new();
	private readonly List<ContentFile> files = new();
	private readonly List<AgentCard> agents = new();
	private readonly List<ActivityItem> activities = new();
	private readonly List<MediaArtifact> media = new();
	private PauseState? pause;
	/// <summary>
	/// Not readonly: Remove, Truncate and RemoveBareFileLabels each swap in a new array, so every
	/// index is a byte offset into the current array only.
	/// </summary>
	private byte[] bytes;

	public ContentParser(string text, bool isStreaming)
	{
		bytes = Encoding.UTF8.GetBytes(text);
		this.isStreaming = isStreaming;
	}

	public MessageContent Run()
	{
		// File links count as markup, so "](" alone is enough to enable the tag and link passes.
		var hasMarkup = bytes.AsSpan().IndexOf(LessThan) >= 0 || Find("]("u8, 0) >= 0;
		var hasMedia = Find(ImageFence, 0) >= 0 || Find(VideoFence, 0) >= 0;
		// Reasoning is extracted before media, so a media fence inside a thinking block ends up in
		// the reasoning text rather than in media.
		if (hasMarkup) { RemoveLegacyWorkflowData(); ExtractReasoning(); }
		if (hasMedia) ExtractMedia();
		// Service data is stripped after the complete blocks are extracted, so only the leftovers
		// that ExtractBlocks could not match are cut.
		if (hasMarkup) { ExtractAttachments(); ExtractServiceData(); ExtractFileLinks(); StripDanglingServiceData(); if (isStreaming) HideUnfinishedTail(); }
		var range = Trimmed(0, bytes.Length);
		var (start, end) = range;
		return new MessageContent { Text = Text(start, end), Reasoning = reasoning, Attachments = attachments, Files = files, Agents = agents, Pause = pause, Activities = activities, Media = media };
	}

	/// <summary>
	/// Covers ASCII space and tab through carriage return (9–13) only, so multibyte Unicode spaces
	/// are never trimmed.
	/// </summary>
	private static bool IsSpace(byte value) => value is 32 or >= 9 and <= 13;
	private static bool IsLetter(byte value) => value is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';
	private static bool IsDigit(byte value) => value is >= (byte)'0' and <= (byte)'9';
	private static bool IsHexDigit(byte value) => IsDigit(value) || value is >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
	/// <summary>
	/// Accepts both the standard and the URL-safe base64 alphabets, plus padding.
	/// </summary>
	private static bool IsPayload(byte value) => IsLetter(value) || IsDigit(value) || value is (byte)'+' or (byte)'/' or (byte)'=' or (byte)'_' or (byte)'-';

	private int Find(ReadOnlySpan<byte> needle, int start)
	{
		// An out-of-range start or a remainder shorter than the needle yields -1 instead of
		// throwing.
		if (needle.IsEmpty || start < 0 || start + needle.Length > bytes.Length) return -1;
		var offset = bytes.AsSpan(start).IndexOf(needle);
		return offset >= 0 ? start + offset : -1;
	}

	private int Find(byte needle, int start)
	{
		if (start < 0 || start >= bytes.Length) return -1;
		var offset = bytes.AsSpan(start).IndexOf(needle);
		return offset >= 0 ? start + offset : -1;
	}

	private bool HasPrefix(ReadOnlySpan<byte> needle, int index) => index >= 0 && index + needle.Length <= bytes.Length && bytes.AsSpan(index, needle.Length).SequenceEqual(needle);
	private string Text(int start, int end) => Encoding.UTF8.GetString(bytes, start, end - start);

	/// <summary>
	/// Returns a half-open range; all-whitespace input collapses to an empty range at its end.
	/// </summary>
	private (int Start, int End) Trimmed(int start, int end)
	{
		while (start < end && IsSpace(bytes[start])) start++;
		while (end > start && IsSpace(bytes[end - 1])) end--;
		return (start, end);
	}

	/// <summary>
	/// Ranges must be sorted by start. A range that begins before the end of the one already cut is
	/// skipped whole rather than merged. For example, (2,5) and (4,8) on 10 bytes keep 0–2 and
	/// 5–10. Any offsets held from before the call are stale afterwards.
	/// </summary>
	private void Remove(List<(int Start, int End)> ranges)
	{
		if (ranges.Count is 0) return;
		var writer = new ArrayBufferWriter<byte>(bytes.Length);
		var cursor = 0;
		foreach (var (start, end) in ranges)
		{
			if (start < cursor) continue;
			writer.Write(bytes.AsSpan(cursor, start - cursor));
			cursor = end;
		}
		writer.Write(bytes.AsSpan(cursor));
		bytes = writer.WrittenSpan.ToArray();
	}

	private void Truncate(int end) => bytes = bytes[..end];

	/// <summary>
	/// Matches the tag name only when '&gt;' or whitespace follows it, so "&lt;thinkingX" is
	/// skipped and the search continues. For "&lt;thinking a=\"1\"&gt;" the attribute range runs
	/// from the space to the '&gt;', and End is one past '&gt;'. If no '&gt;' follows, IsComplete
	/// is false and End is the text length.
	/// </summary>
	private OpenTag? FindOpenTag(ReadOnlySpan<byte> opening, int start)
	{
		var cursor = start;
		for (;;)
		{
			var index = Find(opening, cursor);
			if (index < 0) return null;
			var afterName = index + opening.Length;
			if (afterName >= bytes.Length) return new(index, bytes.Length, afterName, afterName, false);
			if (bytes[afterName] is GreaterThan) return new(index, afterName + 1, afterName, afterName, true);
			if (IsSpace(bytes[afterName]))
			{
				var greater = Find(GreaterThan, afterName);
				return greater < 0 ? new(index, bytes.Length, afterName, bytes.Length, false) : new(index, greater + 1, afterName, greater, true);
			}
			cursor = afterName;
		}
	}

	/// <summary>
	/// Reads only name="value" pairs with no spaces around '='. Unquoted or single-quoted values
	/// are skipped, a later duplicate name overwrites an earlier one, and an unterminated quote
	/// stops parsing. For example, a="1" b=2 c="x yields only a→1.
	/// </summary>
	private Dictionary<string, string> Attributes(int start, int end)
	{
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		var cursor = start;
		while (cursor < end)
		{
			if (!IsLetter(bytes[cursor]) && bytes[cursor] is not (byte)'_') { cursor++; continue; }
			var nameEnd = cursor;
			while (nameEnd < end && (IsLetter(bytes[nameEnd]) || IsDigit(bytes[nameEnd]) || bytes[nameEnd] is (byte)'-' or (byte)'_')) nameEnd++;
			if (nameEnd + 1 >= end || bytes[nameEnd] is not (byte)'=' || bytes[nameEnd + 1] is not (byte)'"') { cursor = nameEnd; continue; }
			var valueStart = nameEnd + 2;
			var valueEnd = valueStart;
			while (valueEnd < end && bytes[valueEnd] is not (byte)'"') valueEnd++;
			if (valueEnd >= end) break;
			values[Text(cursor, nameEnd)] = Text(valueStart, valueEnd);
			cursor = valueEnd + 1;
		}
		return values;
	}

	/// <summary>
	/// Removes each complete legacy workflow-data block together with the whitespace after it. An
	/// opener with no closer stops the scan and stays in the text.
	/// </summary>
	private void RemoveLegacyWorkflowData()
	{
		ReadOnlySpan<byte> start = "<n8n-workflow-data>"u8;
		ReadOnlySpan<byte> end = "</n8n-workflow-data>"u8;
		var ranges = new List<(int Start, int End)>();
		var cursor = 0;
		for (;;)
		{
			var startIndex = Find(start, cursor);
			if (startIndex < 0) break;
			var endIndex = Find(end, startIndex + start.Length);
			if (endIndex < 0) break;
			var removeEnd = endIndex + end.Length;
			while (removeEnd < bytes.Length && IsSpace(bytes[removeEnd])) removeEnd++;
			ranges.Add((startIndex, removeEnd));
			cursor = removeEnd;
		}
		Remove(ranges);
	}

	/// <summary>
	/// Closed blocks become complete steps. On a block with no closer, streaming treats everything
	/// after the opener as in-progress reasoning and removes it. Otherwise only that opener is
	/// removed and parsingTags turns off, so later openers are removed without their bodies and
	/// their bodies stay as text.
	/// </summary>
	private void ExtractReasoning()
	{
		var ranges = new List<(int Start, int End)>();
		var cursor = 0;
		var parsingTags = true;
		for (;;)
		{
			var open = FindOpenTag(ThinkingOpen, cursor);
			// An opener without '>' ends the pass; HideUnfinishedTail deals with it later when
			// streaming.
			if (open is not { IsComplete: true } tag) break;
			var close = parsingTags ? Find(ThinkingClose, tag.End) : -1;
			if (close >= 0)
			{
				AppendReasoning(tag, tag.End, close, true);
				ranges.Add((tag.Start, close + ThinkingClose.Length));
				cursor = close + ThinkingClose.Length;
				continue;
			}
			if (isStreaming)
			{
				var hiddenEnd = bytes.Length;
				var unfinishedClose = bytes.AsSpan(tag.End).LastIndexOf(LessThan);
				// Leaves out a partial closer at the very end: for a body "abc</thi" the step text
				// is "abc".
				if (unfinishedClose >= 0 && ThinkingClose.StartsWith(bytes.AsSpan(tag.End + unfinishedClose))) hiddenEnd = tag.End + unfinishedClose;
				AppendReasoning(tag, tag.End, hiddenEnd, false);
				ranges.Add((tag.Start, bytes.Length));
				break;
			}
			parsingTags = false;
			ranges.Add((tag.Start, tag.End));
			cursor = tag.End;
		}
		Remove(ranges);
	}

	/// <summary>
	/// The step id is the data-step-id (or "thinking") plus the current list count, so a second
	/// step without an id gets "thinking-1". A non-empty declared title wins over the table title
	/// for a known id or the fixed fallback strings.
	/// </summary>
	private void AppendReasoning(OpenTag tag, int bodyStart, int bodyEnd, bool isComplete)
	{
		var attributes = Attributes(tag.AttributesStart, tag.AttributesEnd);
		var stepId = attributes.GetValueOrDefault("data-step-id") is { Length: > 0 } id ? id : null;
		// &quot; is replaced before &amp;, so "&amp;quot;" ends as the literal "&quot;" rather
		// than a quote.
		var declaredTitle = attributes.GetValueOrDefault("data-step-title")?.Replace("&quot;", "\"", StringComparison.Ordinal).Replace("&amp;", "&", StringComparison.Ordinal);
		var title = stepId is null ? "Размышление" : StepTitles.GetValueOrDefault(stepId, "Шаг");
		var (start, end) = Trimmed(bodyStart, bodyEnd);
		reasoning.Add(new($"{(stepId is null ? "thinking" : stepId)}-{reasoning.Count.ToString(CultureInfo.InvariantCulture)}", string.IsNullOrEmpty(declaredTitle) ? title : declaredTitle, Text(start, end)) { StepId = stepId, IsComplete = isComplete });
	}

	/// <summary>
	/// The first loop parses self-closing attachment tags whose name is followed by whitespace. The
	/// second loop then removes any remaining "&lt;attachment" text up to the next '&gt;', or to
	/// the end, without recording anything.
	/// </summary>
	private void ExtractAttachments()
	{
		if (Find(AttachmentOpen, 0) < 0) return;
		var slash = "/>"u8;
		var closedRanges = new List<(int Start, int End)>();
		var cursor = 0;
		for (;;)
		{
			var open = Find(AttachmentOpen, cursor);
			if (open < 0) break;
			var attributes = open + AttachmentOpen.Length;
			if (attributes >= bytes.Length || !IsSpace(bytes[attributes])) { cursor = attributes; continue; }
			var end = Find(slash, attributes);
			// Without any "/>" the first loop stops, and the unmatched tags fall to the cleanup
			// loop.
			if (end < 0) break;
			AppendAttachment(attributes, end);
			closedRanges.Add((open, end + slash.Length));
			cursor = end + slash.Length;
		}
		Remove(closedRanges);

		var unfinishedRanges = new List<(int Start, int End)>();
		cursor = 0;
		for (;;)
		{
			var open = Find(AttachmentOpen, cursor);
			if (open < 0) break;
			var attributes = open + AttachmentOpen.Length;
			var end = Find(GreaterThan, attributes);
			if (end < 0) { unfinishedRanges.Add((open, bytes.Length)); break; }
			unfinishedRanges.Add((open, end + 1));
			cursor = end + 1;
		}
		Remove(unfinishedRanges);
	}

	private void AppendAttachment(int start, int end)
	{
		// Unescapes &quot;, &lt; and &gt; in every value. Missing uid, name or url become empty
		// strings, empty optional values become null, and duration must parse as a finite
		// invariant-culture number.
		var values = Attributes(start, end).ToDictionary(pair => pair.Key, pair => pair.Value.Replace("&quot;", "\"", StringComparison.Ordinal).Replace("&lt;", "<", StringComparison.Ordinal).Replace("&gt;", ">", StringComparison.Ordinal), StringComparer.Ordinal);
		static string? Value(string name, ref Dictionary<string, string> values) { var value = values.GetValueOrDefault(name); return value is { Length: > 0 } ? value : null; }
		attachments.Add(new(values.GetValueOrDefault("uid", ""), values.GetValueOrDefault("name", ""), values.GetValueOrDefault("url", "")) { FileId = Value("file_id", ref values), ThumbnailFileId = Value("thumbnail_file_id", ref values), MimeType = Value("mime_type", ref values), Duration = double.TryParse(values.GetValueOrDefault("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) && double.IsFinite(duration) ? duration : null, Resolution = Value("resolution", ref values) });
	}

	/// <summary>
	/// Each block body is base64-encoded JSON. Agent cards are merged into agents, the last block
	/// that parses as a pause wins, and activities are upserted one by one.
	/// </summary>
	private void ExtractServiceData()
	{
		foreach (var value in ExtractBlocks("agents-data")) TurnLists.MergeStored(agents, Json.Arr(value).Select(AgentCard.FromJson).OfType<AgentCard>());
		foreach (var value in ExtractBlocks("interrupt-data")) if (PauseState.FromJson(value) is { } state) pause = state;
		foreach (var value in ExtractBlocks("activity-data"))
			foreach (var item in Json.Arr(value))
				if (ActivityItem.FromJson(item) is { } activity) TurnLists.Upsert(activities, activity);
	}

	/// <summary>
	/// Stops at the first block without a closing tag. Entries can be null when decoding fails; the
	/// blocks are still removed.
	/// </summary>
	private List<JsonNode?> ExtractBlocks(string name)
	{
		var opening = Encoding.ASCII.GetBytes("<" + name);
		var closing = Encoding.ASCII.GetBytes("</" + name + ">");
		var ranges = new List<(int Start, int End)>();
		var values = new List<JsonNode?>();
		var cursor = 0;
		for (;;)
		{
			var open = FindOpenTag(opening, cursor);
			if (open is not { IsComplete: true } tag) break;
			var close = Find(closing, tag.End);
			if (close < 0) break;
			values.Add(Decoded(tag.End, close));
			ranges.Add((tag.Start, close + closing.Length));
			cursor = close + closing.Length;
		}
		Remove(ranges);
		return values;
	}

	/// <summary>
	/// Drops whitespace, maps the URL-safe '_' and '-' to '/' and '+', and pads to a multiple of
	/// four. For example, 10 payload bytes get two '='. The three extra buffer bytes are room for
	/// the most padding needed. Returns null unless the whole input decodes.
	/// </summary>
	private JsonNode? Decoded(int start, int end)
	{
		var encoded = new byte[end - start + 3];
		var encodedCount = 0;
		for (var index = start; index < end; index++)
		{
			var value = bytes[index];
			if (IsSpace(value)) continue;
			encoded[encodedCount++] = value switch { (byte)'_' => (byte)'/', (byte)'-' => (byte)'+', _ => value };
		}
		for (var padding = (4 - encodedCount % 4) % 4; padding > 0; padding--) { encoded[encodedCount] = (byte)'='; encodedCount++; }
		var decoded = new byte[Base64.GetMaxDecodedFromUtf8Length(encodedCount)];
		return Base64.DecodeFromUtf8(encoded.AsSpan(0, encodedCount), decoded, out var consumed, out var written) is OperationStatus.Done && consumed == encodedCount ? Json.Parse(decoded.AsSpan(0, written)) : null;
	}

	/// <summary>
	/// The JSON runs from the line after the opening fence up to a closing fence at the start of a
	/// line. An unclosed fence hides the rest of the text when streaming; otherwise it stays as
	/// text and the scan stops.
	/// </summary>
	private void ExtractMedia()
	{
		var ranges = new List<(int Start, int End)>();
		var cursor = 0;
		for (;;)
		{
			var fence = NextMediaFence(cursor);
			if (fence is not var (start, openingLength, kind)) break;
			// Anything after the fence word on the opening line is ignored.
			var lineEnd = Find(Newline, start + openingLength);
			var close = lineEnd < 0 ? -1 : Find(FenceClose, lineEnd + 1);
			if (close < 0)
			{
				if (!isStreaming) break;
				ranges.Add((start, bytes.Length));
				break;
			}
			var stepId = RawValues.RawValue(kind) + "-" + media.Count.ToString(CultureInfo.InvariantCulture);
			var (payloadStart, payloadEnd) = Trimmed(lineEnd + 1, close);
			if (MediaArtifact.FromJson(Json.Parse(bytes.AsSpan(payloadStart, payloadEnd - payloadStart)), kind, stepId) is { } artifact) MediaLists.Merge(media, artifact);
			ranges.Add((start, close + FenceClose.Length));
			cursor = close + FenceClose.Length;
		}
		Remove(ranges);
	}

	/// <summary>
	/// Returns whichever of the image and video fences occurs first from start.
	/// </summary>
	private (int Start, int OpeningLength, MediaKind Kind)? NextMediaFence(int start)
	{
		var image = Find(ImageFence, start);
		var video = Find(VideoFence, start);
		return image < 0 && video < 0 ? null : video >= 0 && (image < 0 || image >= video) ? (video, VideoFence.Length, MediaKind.Video) : (image, ImageFence.Length, MediaKind.Image);
	}

	/// <summary>
	/// Removes each markdown file link, plus any download label just before it. A match must not
	/// begin inside the previous removed range, which floor enforces. The file list is deduplicated
	/// by id, and the first label seen wins.
	/// </summary>
	private void ExtractFileLinks()
	{
		var ranges = new List<(int Start, int End)>();
		var cursor = 0;
		for (;;)
		{
			var marker = Find(FileLinkMarker, cursor);
			if (marker < 0) break;
			cursor = marker + FileLinkMarker.Length;
			var floor = ranges.Count > 0 ? ranges[^1].End : 0;
			if (FileLink(marker) is var (start, end, fileId, label) && start >= floor)
			{
				ranges.Add((start - LabelLength(start, floor), end));
				cursor = end;
				if (files.All(file => file.FileId != fileId)) files.Add(new(fileId, label));
			}
		}
		if (ranges.Count is 0) return;
		Remove(ranges);
		RemoveBareFileLabels();
	}

	/// <summary>
	/// Walks back from "](" to '[' within the byte limit, giving up at a newline or ']'. The id is
	/// a run of hex digits and dashes that must be followed by the content suffix, then either ')'
	/// or '/' plus an encoded name up to ')'.
	/// </summary>
	private (int Start, int End, string FileId, string Label)? FileLink(int marker)
	{
		var start = marker;
		while (true)
		{
			if (start <= 0 || marker - start >= FileLinkPartLimit) return null;
			start--;
			var value = bytes[start];
			if (value is OpenBracket) break;
			if (value is Newline or CarriageReturn or CloseBracket) return null;
		}
		// Empty brackets are rejected, so the "file-" fallback is reached only when the bracket
		// text is all slashes.
		if (start + 1 >= marker) return null;
		var fileStart = marker + FileLinkMarker.Length;
		var urlEnd = fileStart;
		while (urlEnd < bytes.Length && (IsHexDigit(bytes[urlEnd]) || bytes[urlEnd] is (byte)'-')) urlEnd++;
		if (urlEnd <= fileStart || !HasPrefix(ContentSuffix, urlEnd)) return null;
		var fileId = Text(fileStart, urlEnd);
		urlEnd += ContentSuffix.Length;
		var encodedName = "";
		if (urlEnd >= bytes.Length) return null;
		if (bytes[urlEnd] is Slash)
		{
			var encodedStart = urlEnd + 1;
			var encodedEnd = encodedStart;
			while (encodedEnd < bytes.Length && bytes[encodedEnd] is not (CloseParenthesis or Newline))
			{
				if (encodedEnd - encodedStart >= FileLinkPartLimit) return null;
				encodedEnd++;
			}
			if (encodedEnd <= encodedStart) return null;
			// A badly encoded name becomes empty and falls back to the bracket text.
			encodedName = PercentDecoded(bytes.AsSpan(encodedStart, encodedEnd - encodedStart)) ?? "";
			urlEnd = encodedEnd;
		}
		if (urlEnd >= bytes.Length || bytes[urlEnd] is not CloseParenthesis) return null;
		var bracketName = Text(start + 1, marker).TrimStart('/');
		// With id "abcdef123" and no usable name, the label is "file-abcdef".
		var label = encodedName.Length > 0 ? encodedName : bracketName.Length > 0 ? bracketName : "file-" + (fileId.Length > 6 ? fileId[..6] : fileId);
		return (start, urlEnd + 1, fileId, label);
	}

	/// <summary>
	/// For example, "a%20b" gives "a b". A '%' without two hex digits after it, or bytes that are
	/// not valid UTF-8, give null; the strict encoder throws on invalid bytes.
	/// </summary>
	private static string? PercentDecoded(ReadOnlySpan<byte> encoded)
	{
		var decoded = new byte[encoded.Length];
		var count = 0;
		for (var index = 0; index < encoded.Length; index++)
		{
			if (encoded[index] != Percent) decoded[count] = encoded[index];
			else if (index + 2 < encoded.Length && IsHexDigit(encoded[index + 1]) && IsHexDigit(encoded[index + 2]))
			{
				decoded[count] = (byte)((HexValue(encoded[index + 1]) << 4) | HexValue(encoded[index + 2]));
				index += 2;
			}
			else return null;
			count++;
		}
		try { return new UTF8Encoding(false, true).GetString(decoded, 0, count); }
		catch (DecoderFallbackException) { return null; }
	}

	/// <summary>
	/// Digits map to 0–9; letters are folded to lowercase with bit 32, so a–f and A–F map to 10–15.
	/// </summary>
	private static int HexValue(byte digit) => IsDigit(digit) ? digit - FileLinkLabelWindow : (digit | 32) - 97 + 10;

	/// <summary>
	/// Counts back up to the window in characters by skipping UTF-8 continuation bytes, without
	/// passing floor. It then matches the label pattern against the end of that slice and returns
	/// the byte length of the match. Because every part of the pattern is optional, it returns 0
	/// when nothing label-like comes before the link.
	/// </summary>
	private int LabelLength(int end, int floor)
	{
		var start = end;
		var characters = 0;
		while (start > floor && characters < FileLinkLabelWindow)
		{
			start--;
			if ((bytes[start] & 0b1100_0000) != 0b1000_0000) characters++;
		}
		while (start < end && (bytes[start] & 0b1100_0000) == 0b1000_0000) start++;
		var label = Text(start, end);
		var match = FileLinkLabel.Match(label);
		return match.Success ? Encoding.UTF8.GetByteCount(label.AsSpan(match.Index)) : 0;
	}

	/// <summary>
	/// A cheap byte check for a fragment of the label word runs before the full-text regex. Only
	/// lines made up of the Cyrillic label alone are removed.
	/// </summary>
	private void RemoveBareFileLabels()
	{
		if (Find(FileLabelHint, 0) < 0) return;
		bytes = Encoding.UTF8.GetBytes(BareFileLabelLine.Replace(Text(0, bytes.Length), ""));
	}

	/// <summary>
	/// Skips trailing whitespace back to floor, then takes payload bytes. Returns the run's start
	/// only if the run has at least PayloadMinimumLength bytes, else -1.
	/// </summary>
	private int PayloadStart(int end, int floor = 0)
	{
		var cursor = end;
		while (cursor > floor && IsSpace(bytes[cursor - 1])) cursor--;
		var tokenEnd = cursor;
		while (cursor > floor && IsPayload(bytes[cursor - 1])) cursor--;
		return tokenEnd - cursor >= PayloadMinimumLength ? cursor : -1;
	}

	/// <summary>
	/// Cleans up service markup that ExtractBlocks left behind. It handles, in order: closing tags
	/// without an opener (together with the payload just before them), a partial closer at the very
	/// end, openers without a closer, and a partial opener or closer as the last tag.
	/// </summary>
	private void StripDanglingServiceData()
	{
		if (bytes.AsSpan().IndexOf(LessThan) < 0) return;
		foreach (var name in ServiceMarkers)
		{
			var closing = Encoding.ASCII.GetBytes("</" + name + ">");
			var ranges = new List<(int Start, int End)>();
			var cursor = 0;
			for (;;)
			{
				var index = Find(closing, cursor);
				if (index < 0) break;
				// Using cursor as the floor keeps the payload search from crossing into a previous
				// closing tag.
				var payload = PayloadStart(index, cursor);
				ranges.Add((payload < 0 ? index : payload, index + closing.Length));
				cursor = index + closing.Length;
			}
			Remove(ranges);
		}

		// Only the last "</" is checked. For text ending in a payload followed by "</agen", both
		// the payload and the fragment are cut.
		var danglingClose = bytes.AsSpan().LastIndexOf("</"u8);
		if (danglingClose >= 0 && IsStartOfServiceMarker(danglingClose, true))
		{
			var payload = PayloadStart(danglingClose);
			Truncate(payload < 0 ? danglingClose : payload);
		}
		foreach (var name in ServiceMarkers)
		{
			var opening = Encoding.ASCII.GetBytes("<" + name);
			if (FindOpenTag(opening, 0) is not { } tag) continue;
			// An opener followed by a payload and then a blank line loses just that span, keeping
			// the text after it. Otherwise everything from the opener is cut.
			var closeEnd = tag.IsComplete ? TextAfterDanglingPayload(tag.End) : -1;
			if (closeEnd < 0) Truncate(tag.Start);
			else Remove([(tag.Start, closeEnd)]);
		}
		var lastTag = bytes.AsSpan().LastIndexOf(LessThan);
		if (lastTag >= 0 && (IsStartOfServiceMarker(lastTag, false) || IsStartOfServiceMarker(lastTag, true))) Truncate(lastTag);
	}

	/// <summary>
	/// True when the whole tail from index is a prefix of a marker, meaning the text ends part-way
	/// through one; a lone "&lt;" counts. A tail longer than the marker returns false.
	/// </summary>
	private bool IsStartOfServiceMarker(int index, bool closing)
	{
		var tail = bytes.AsSpan(index);
		foreach (var name in ServiceMarkers)
		{
			var marker = Encoding.ASCII.GetBytes((closing ? "</" : "<") + name);
			if (marker.AsSpan().StartsWith(tail)) return true;
		}
		return false;
	}

	/// <summary>
	/// Requires a blank line (the earlier of LF LF and CRLF CRLF) and at least PayloadMinimumLength
	/// bytes before it made up only of payload and whitespace. Returns the index after the newlines
	/// that follow, or -1.
	/// </summary>
	private int TextAfterDanglingPayload(int start)
	{
		var lineFeed = Find("\n\n"u8, start);
		var carriageReturn = Find("\r\n\r\n"u8, start);
		var blankLine = lineFeed < 0 ? carriageReturn : carriageReturn < 0 ? lineFeed : Math.Min(lineFeed, carriageReturn);
		if (blankLine < 0) return -1;
		var (payloadStart, payloadEnd) = Trimmed(start, blankLine);
		if (payloadEnd - payloadStart < PayloadMinimumLength) return -1;
		foreach (var value in bytes.AsSpan(payloadStart, payloadEnd - payloadStart)) if (!IsPayload(value) && !IsSpace(value)) return -1;
		var cursor = blankLine;
		while (cursor < bytes.Length && bytes[cursor] is Newline or CarriageReturn) cursor++;
		return cursor;
	}

	/// <summary>
	/// Cuts a trailing tag that is still being written, then a trailing file link whose path is
	/// still incomplete, together with the label before it.
	/// </summary>
	private void HideUnfinishedTail()
	{
		var tagStart = bytes.AsSpan().LastIndexOf(LessThan);
		if (tagStart >= 0)
		{
			var tail = bytes.AsSpan(tagStart);
			var hasClose = tail.IndexOf(GreaterThan) >= 0;
			if (IsTagStart(tail, ThinkingOpen, hasClose) || IsTagStart(tail, ThinkingClose, hasClose) || IsTagStart(tail, AttachmentOpen, hasClose)) Truncate(tagStart);
		}
		var linkStart = bytes.AsSpan().LastIndexOf("]("u8);
		if (linkStart < 0) return;
		var suffix = bytes.AsSpan(linkStart + 2);
		// A ')' or any whitespace means the link is finished or is not a link, so nothing is cut.
		foreach (var value in suffix) if (value is CloseParenthesis || IsSpace(value)) return;
		// The text after "](" must be a prefix of the file path or extend it.
		if (!FileLinkPrefix.StartsWith(suffix) && !suffix.StartsWith(FileLinkPrefix)) return;
		var start = linkStart;
		while (start > 0 && linkStart - start < FileLinkPartLimit)
		{
			start--;
			var value = bytes[start];
			if (value is Newline or CarriageReturn or CloseBracket) return;
			if (value is OpenBracket)
			{
				Truncate(start - LabelLength(start, 0));
				RemoveBareFileLabels();
				return;
			}
		}
	}
	private static readonly string[] ServiceMarkers = ["agents-data", "interrupt-data", "activity-data"];
	/// <summary>
	/// Titles are keyed by data-step-id values; any other id falls back to the generic title in
	/// AppendReasoning.
	/// </summary>
	private static readonly Dictionary<string, string> StepTitles = new(StringComparer.Ordinal) { ["classify"] = "Определение типа запроса", ["reasoning"] = "Процесс размышления" };
	/// <summary>
	/// Anchored to the end of the text, optionally before one final line break, and it accepts both
	/// languages.
	/// </summary>
	private static readonly Regex FileLinkLabel = new(@"(?:📎\s*)?(?:\*\*)?\s*(?:Скачать(?:\s+файл)?|Download(?:\s+file)?)?\s*(?:\*\*)?\s*:?\s*(?=(?:\r\n|" + LineBreak + @")?\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex BareFileLabelLine = new(@"(?<=\A|" + LineBreak + @")[ \t]*(?:📎[ \t]*)?\*{0,2}Скачать(?:[ \t]+файл)?\*{0,2}[ \t]*:?[ \t]*(?=\z|" + LineBreak + @")\n?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static ReadOnlySpan<byte> ThinkingOpen => "<thinking"u8;
	private static ReadOnlySpan<byte> ThinkingClose => "</thinking>"u8;
	private static ReadOnlySpan<byte> AttachmentOpen => "<attachment"u8;
	private static ReadOnlySpan<byte> FileLinkMarker => "](/api/v1/files/"u8;
	private static ReadOnlySpan<byte> FileLinkPrefix => "/api/v1/files/"u8;
	private static ReadOnlySpan<byte> ContentSuffix => "/content"u8;
	private static ReadOnlySpan<byte> FileLabelHint => "качать"u8;
	private static ReadOnlySpan<byte> ImageFence => "```image"u8;
	private static ReadOnlySpan<byte> VideoFence => "```video"u8;
	/// <summary>
	/// The newline in the closer means a closing fence counts only at the start of a line.
	/// </summary>
	private static ReadOnlySpan<byte> FenceClose => "\n```"u8;

	/// <summary>
	/// True when the tail is a prefix of the marker, such as "&lt;thin", or starts with the whole
	/// marker but has no '&gt;' yet.
	/// </summary>
	private static bool IsTagStart(ReadOnlySpan<byte> tail, ReadOnlySpan<byte> marker, bool hasClose) => marker.StartsWith(tail) || (tail.StartsWith(marker) && !hasClose);

	/// <summary>
	/// Start is the '&lt;'. End is one past the '&gt;', or the text length when there is none. The
	/// attributes range lies between the name and the '&gt;'.
	/// </summary>
	private readonly record struct OpenTag(int Start, int End, int AttributesStart, int AttributesEnd, bool IsComplete);
}
