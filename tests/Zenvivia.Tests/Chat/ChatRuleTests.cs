/*
 * Pins down rules of the chat core with xUnit facts: TurnEvent.Parse turning single stream frames
 * into events, TurnStreamer resuming a dropped stream and giving up after the policy's attempts,
 * MessageContent.Parse pulling reasoning, agents and a pause out of stored text, MarkdownParser
 * splitting blocks, and SpeechShaper reshaping a tone. The streaming tests run against
 * ScriptedTurns, a fake ITurnService that hands out one scripted frame list per opened stream, in
 * order, and records every resume cursor. When a list does not end on a final event, it throws a
 * lost-connection ApiException. Frame and Read build frames from raw data and drain an update
 * stream into a list.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Chat;

namespace Zenvivia.Tests.Chat;

/// <summary>Rules of the chat core where they can go wrong: stream frames, reconnecting, stored content and markdown.</summary>
public sealed class ChatRuleTests
{
    [Fact]
    public void StreamFramesDecodeToTheirEvents()
    {
        // Blank data yields no event at all, while the bare [DONE] marker becomes a Finished event
        // whose end is Completed.
        Assert.Empty(TurnEvent.Parse("  "));
        Assert.IsType<TurnEnd.Completed>(Assert.IsType<TurnEvent.Finished>(Assert.Single(TurnEvent.Parse("[DONE]"))).End);
        Assert.Equal("Привет", Assert.IsType<TurnEvent.Text>(Assert.Single(TurnEvent.Parse("""{"choices":[{"delta":{"content":"Привет"}}]}"""))).Value);
        // A delta carrying both content and a finish reason gives two events in order: the text
        // first, then Finished.
        var closing = TurnEvent.Parse("""{"choices":[{"delta":{"content":"."},"finish_reason":"stop"}]}""");
        Assert.Equal([typeof(TurnEvent.Text), typeof(TurnEvent.Finished)], closing.Select(evt => evt.GetType()));
        Assert.Equal("m1", Assert.IsType<TurnEvent.Started>(Assert.Single(TurnEvent.Parse("""{"type":"start","messageId":"m1"}"""))).MessageId);
        // Typed frames take their fields from top-level keys; the step id is passed through as
        // given and the status word maps to TurnStepStatus.
        var step = Assert.IsType<TurnEvent.Step>(Assert.Single(TurnEvent.Parse("""{"type":"step","id":"tool:search|1","status":"done","label":"Поиск"}"""))).Value;
        Assert.Equal(TurnStepStatus.Done, step.Status);
        // Cancelled and duplicate frames end the turn only together with done: true; a cancelled
        // type without done falls through to Unknown, as the last assertion shows.
        Assert.IsType<TurnEnd.Cancelled>(Assert.IsType<TurnEvent.Finished>(Assert.Single(TurnEvent.Parse("""{"type":"cancelled","done":true}"""))).End);
        Assert.IsType<TurnEnd.Duplicate>(Assert.IsType<TurnEvent.Finished>(Assert.Single(TurnEvent.Parse("""{"duplicate":true,"done":true}"""))).End);
        Assert.IsType<TurnEvent.Unknown>(Assert.Single(TurnEvent.Parse("""{"type":"cancelled"}""")));
    }

    [Fact]
    public async Task ADroppedStreamResumesAfterTheLastEventIdSeen()
    {
        // The first stream stops after frame 2 without a final event, so ScriptedTurns throws a
        // lost connection; the second stream, opened by the resume, finishes with [DONE].
        var turns = new ScriptedTurns([Frame("1", """{"type":"start","messageId":"m"}"""), Frame("2", """{"choices":[{"delta":{"content":"a"}}]}""")],
            [Frame("3", """{"choices":[{"delta":{"content":"b"}}]}"""), Frame("4", "[DONE]")]);
        // The sleep delegate returns at once, so waiting between attempts costs no real time.
        var updates = await Read(new TurnStreamer(turns, sleep: (_, _) => Task.CompletedTask).StartAsync(new TurnRequest("c", "auto")));
        // Exactly one resume happened, and its cursor was id 2, the last frame delivered before
        // the drop.
        Assert.Equal(["2"], turns.Resumed);
        // Expected order: the two first-stream events, the Reconnecting and Reconnected pair
        // around the drop, then the two resumed events.
        Assert.Equal([typeof(TurnUpdate.Event), typeof(TurnUpdate.Event), typeof(TurnUpdate.Reconnecting), typeof(TurnUpdate.Reconnected),
            typeof(TurnUpdate.Event), typeof(TurnUpdate.Event)], updates.Select(update => update.GetType()));
        // While it reconnects the run still owns the chat, so it can be stopped.
        Assert.True(ConversationPhase.Reconnecting(1, 3).IsResponding);
    }

    [Fact]
    public async Task ReconnectingGivesUpAfterThePolicysAttemptsAndARefusalIsNeverRetried()
    {
        // Every scripted stream is empty, and opening past the script also gives an empty list, so
        // each attempt drops at once.
        var dropping = new ScriptedTurns([], [], []);
        var streamer = new TurnStreamer(dropping, new ReconnectPolicy { MaxAttempts = 2 }, (_, _) => Task.CompletedTask);
        var lost = await Assert.ThrowsAsync<ApiException>(() => Read(streamer.AttachAsync("c", "7")));
        Assert.Equal(ConnectionFailure.Lost, lost.Connection);
        // Three resumes: the attach itself plus two reconnect attempts from MaxAttempts = 2, all
        // from cursor 7 because no frame ever arrived to move it.
        Assert.Equal(["7", "7", "7"], dropping.Resumed);

        // SendAsync's stream throws the refusal; it must surface unchanged, and the empty Resumed
        // list shows no reconnect was tried.
        var refusing = new ScriptedTurns { Refusal = new TurnRefusalException(new TurnRefusal.Forbidden("нет")) };
        await Assert.ThrowsAsync<TurnRefusalException>(() => Read(new TurnStreamer(refusing).StartAsync(new TurnRequest("c", "auto"))));
        Assert.Empty(refusing.Resumed);
    }

    [Fact]
    public void StoredContentYieldsReasoningAgentsAndTheOpenQuestion()
    {
        // Encodes the JSON as unpadded base64url inside the given tag (trailing = dropped, + to -,
        // / to _), so the parser has to undo that encoding.
        static string Block(string tag, string json) =>
            $"<{tag}>{Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}</{tag}>";
        var content = MessageContent.Parse(
            "<thinking data-step-id=\"reasoning\" data-step-title=\"Размышление\">Думаю.</thinking>Ответ." +
            Block("agents-data", """[{"id":"a1","name":"Поисковик","status":"done","tools":[{"name":"search","status":"done"}]}]""") +
            Block("interrupt-data", """{"type":"interrupt","kind":"clarification_request","interrupt_id":"i1","status":"awaiting","question":"Как?","options":["Так"]}"""));
        // Only the answer is left as text; the thinking element and both data blocks are cut out
        // of it.
        Assert.Equal("Ответ.", content.Text.Trim());
        // Step id and title come from the thinking element's data attributes, and its body becomes
        // the reasoning text.
        Assert.Equal(("reasoning", "Размышление", "Думаю."), (content.Reasoning.Single().StepId, content.Reasoning.Single().Title, content.Reasoning.Single().Text.Trim()));
        Assert.Equal("Поисковик", content.Agents.Single().Name);
        Assert.Equal(("i1", PauseStatus.Awaiting), (content.Pause!.InterruptId, content.Pause.Status));

        // With isStreaming set, an unclosed thinking element is still read as reasoning, marked
        // not complete.
        var open = MessageContent.Parse("<thinking data-step-id=\"reasoning\" data-step-title=\"Т\">Ещё ду", isStreaming: true);
        Assert.False(open.Reasoning.Single().IsComplete);
    }

    [Fact]
    public void MarkdownSplitsIntoHeadingsListsCodeAndTables()
    {
        // One input covers a heading, a list with a task item, a fenced code block, an aligned
        // table and a paragraph, separated by blank lines.
        var blocks = MarkdownParser.Parse("# Заголовок\n\n- один\n- [x] два\n\n```cs\nvar x = 1;\n```\n\n| a | b |\n|:--|--:|\n| 1 | 2 |\n\nТекст **жирный**");
        Assert.Equal(new MarkdownBlock.Heading(1, "Заголовок"), blocks[0]);
        var list = Assert.IsType<MarkdownBlock.List>(blocks[1]).Value;
        // A plain item has no check state (null), while [x] reads as checked.
        Assert.Equal([null, true], list.Items.Select(item => item.Checked));
        Assert.Equal(new MarkdownBlock.Code("cs", "var x = 1;", true), blocks[2]);
        var table = Assert.IsType<MarkdownBlock.Table>(blocks[3]).Value;
        Assert.Equal(["a", "b"], table.Header);
        // A colon on the left of a separator cell means leading alignment, a colon on the right
        // trailing.
        Assert.Equal([MarkdownAlignment.Leading, MarkdownAlignment.Trailing], table.Alignments);
        // Inline emphasis stays as raw markdown inside the paragraph text.
        Assert.Equal(new MarkdownBlock.Paragraph("Текст **жирный**"), blocks[4]);
        // An opening fence with no closing fence still gives a code block, flagged Closed = false.
        Assert.False(Assert.IsType<MarkdownBlock.Code>(Assert.Single(MarkdownParser.Parse("```\nнезакрыт"))).Closed);
    }

    [Fact]
    public void SpokenRepliesComeOutHigherAndQuickerThanRecorded()
    {
        var rate = SpeechShaper.PlayerRate;
        // One second of a 220 Hz sine at half amplitude, sampled at the player rate.
        var tone = Enumerable.Range(0, rate).Select(index => 0.5f * (float)Math.Sin(2 * Math.PI * 220 * index / rate)).ToArray();
        var shaped = SpeechShaper.Shape(new PcmSound(tone, rate));
        Assert.True(shaped.Length < tone.Length);
        // Counts sign changes between neighbouring samples; a sine crosses zero twice per cycle.
        var crossings = shaped.Zip(shaped.Skip(1)).Count(pair => pair.First < 0 != pair.Second < 0);
        // Crossings over two, divided by the duration in seconds, gives the frequency: an
        // unchanged second has 440 crossings in rate samples, which is 220, so anything above 230
        // means the pitch went up.
        Assert.True(crossings * rate / 2.0 / shaped.Length > 230);
    }

    /// <summary>
    /// Parses the raw data into its single event and pairs it with the id that later serves as the
    /// resume cursor.
    /// </summary>
    private static TurnFrame Frame(string id, string data) => new(TurnEvent.Parse(data).Single(), id);

    private static async Task<List<TurnUpdate>> Read(IAsyncEnumerable<TurnUpdate> updates)
    {
        var read = new List<TurnUpdate>();
        await foreach (var update in updates) read.Add(update);
        return read;
    }

    /// <summary>A turn service whose sent stream and each resumed stream are scripted; a stream ends by
    /// losing the connection unless its last frame is final.</summary>
    private sealed class ScriptedTurns(params TurnFrame[][] streams) : ITurnService
    {
        /// <summary>
        /// Counts the streams opened through send or resume and picks the next script entry.
        /// </summary>
        private int opened;
        public List<string> Resumed { get; } = [];
        public TurnRefusalException? Refusal { get; init; }

        public IAsyncEnumerable<TurnFrame> SendAsync(TurnRequest request, CancellationToken cancellation = default) =>
            Refusal is { } refusal ? Throw(refusal) : Next();

        public IAsyncEnumerable<TurnFrame> ResumeAsync(string chatId, string since, CancellationToken cancellation = default)
        {
            Resumed.Add(since);
            return Next();
        }

        public Task<CurrentTurn> CurrentAsync(string chatId, CancellationToken cancellation = default) => throw new NotSupportedException();
        public Task<bool> CancelAsync(string chatId, CancellationToken cancellation = default) => throw new NotSupportedException();

        private async IAsyncEnumerable<TurnFrame> Next()
        {
            // Past the end of the script a stream is empty, which makes it drop immediately.
            var frames = opened < streams.Length ? streams[opened] : [];
            opened++;
            foreach (var frame in frames)
            {
                // Yields before each frame, so each frame arrives only after an asynchronous step.
                await Task.Yield();
                yield return frame;
            }
            // A stream that is empty, or that ends on a non-final event, acts as a dropped
            // connection.
            if (frames.Length == 0 || !frames[^1].Event.IsFinal) throw new ApiException(ConnectionFailure.Lost);
        }

        private static async IAsyncEnumerable<TurnFrame> Throw(Exception error)
        {
            await Task.Yield();
            throw error;
#pragma warning disable CS0162
            // The unreachable yield break makes this an async iterator, so the exception is thrown
            // on first enumeration rather than at the call.
            yield break;
#pragma warning restore CS0162
        }
    }
}
