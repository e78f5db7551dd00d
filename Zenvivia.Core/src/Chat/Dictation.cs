using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;

namespace Zenvivia.Core.Chat;

/// <summary>События потока распознавания.</summary>
public abstract record SpeechSocketEvent {
        /// <summary>Соединение установлено.</summary>
        public sealed record Opened : SpeechSocketEvent;
        /// <summary>Текстовый кадр сервера.</summary>
        public sealed record Text(string Frame) : SpeechSocketEvent;
}
/// <summary>Поток распознавания закрыт; код закрытия сервера, если он известен.</summary>
public sealed class SpeechSocketClosedException(int? code = null) : Exception("Поток распознавания закрыт.") {
        /// <summary>Код закрытия соединения.</summary>
        public int? Code { get; } = code;
        /// <summary>Сервер закрыл поток из-за отказа в авторизации.</summary>
        public bool IsAuthFailure => Code is 1008 or 4401;
}
/// <summary>
/// Кадры живого сервиса распознавания.
/// </summary>
public static class DictationFrame {
        /// <summary>Текст фразы из кадра. Пустая строка и кадр готовности распознаванию не принадлежат.</summary>
        public static string? Phrase(string frame) {
                // A frame that is not JSON is taken as plain phrase text.
                if (!VoiceJson.TryParse(frame, out var node)) {
                        // Кадр не в формате JSON считается готовым текстом фразы.
                        var text = frame.Trim();
                        return text.Length is 0 ? null : text;
                }
                // A JSON value that is not an object carries no phrase.
                if (!JsonReading.IsObject(node)) return null;
                var type = Json.Str(Json.At(node, "event"));
                if (type is "ready") return null;
                // Событие transcript может хранить текст во вложенном объекте phrase.
                var nested = type is "transcript" && JsonReading.IsObject(Json.At(node, "phrase"))
                        ? Json.Str(Json.At(Json.At(node, "phrase")!, "text"))
                        : Json.Str(Json.At(node, "text"));
                var phrase = nested?.Trim();
                // Whitespace-only text counts as no phrase.
                return phrase is { Length: > 0 } ? phrase : null;
        }
}

/// <summary>Распознавание речи через API сервера.</summary>
public sealed class DictationService(ApiClient api, IAccessTokenProvider tokens, ISpeechSocketTransport? sockets = null) : IDictationService {
        /// <summary>Целевая частота, которую ожидает распознавание.</summary>
        public const int FinalSampleRate = 16000;
        private readonly ISpeechSocketTransport sockets = sockets ?? new WebSocketSpeechTransport();
        /// <summary>Публичная конфигурация распознавания.</summary>
        public async Task<DictationConfig> ConfigAsync(CancellationToken cancellation = default) =>
                DictationConfig.FromJson(await api.SendAsync(ApiRequest.Get("/api/v1/tone/config"), cancellation).ConfigureAwait(false));
        /// <summary>Новый сеанс распознавания с краткосрочным токеном.</summary>
        public async Task<ISpeechSocket> OpenStreamAsync(CancellationToken cancellation = default) {
                // A new token is fetched for each stream.
                var token = await tokens.AccessTokenAsync(cancellation).ConfigureAwait(false);
                return sockets.Connect(new HttpRequest(HttpMethod.Get, api.Server.WebSocketUrl("/api/v1/tone/ws")) {
                        Headers = {["Authorization"] = "Bearer " + token},
                });
        }
        /// <summary>Распознает готовый WAV-файл в синхронном прикладном ответе без потокового соединения.</summary>
        public async Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation = default) {
                var text = Json.Str(Json.At(await api.SendAsync(VoiceUpload.Request("/api/v1/audio/transcriptions", "dictation.wav", wav), cancellation).ConfigureAwait(false), "text"));
                // A response without text yields an empty string, not null.
                return (text ?? "").Trim();
        }
}
public sealed class WebSocketSpeechTransport : ISpeechSocketTransport {
        // Без конечного таймаута подключение к чужому хосту может зависнуть
        // навсегда: ClientWebSocket сам ограничения не накладывает.
        internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

        public ISpeechSocket Connect(HttpRequest request) => new WebSocketSpeechSocket(request);
}
internal sealed class WebSocketSpeechSocket : ISpeechSocket {
        private readonly System.Net.WebSockets.ClientWebSocket socket = new();
        private readonly System.Threading.Channels.Channel<SpeechSocketEvent> events =
                System.Threading.Channels.Channel.CreateUnbounded<SpeechSocketEvent>();
        private readonly CancellationTokenSource closing = new();

        private int isFinished;

        /// <summary>
        /// Программное закрытие. Соединение освобождается в фоне.
        /// </summary>
        public void Close() {
                // ReleaseAsync cancels the receive, the loop then calls Finish again, and it gets
                // false, so the socket is released only once.
                if (Finish(null)) {
                        _ = ReleaseAsync();
                }
        }
        public WebSocketSpeechSocket(HttpRequest request) {
                // Headers must be set before ConnectAsync, which starts in RunAsync on the next
                // line.
                foreach (var header in request.Headers) {
                        socket.Options.SetRequestHeader(header.Key, header.Value);
                }
                // Connecting starts inside the constructor. The outcome arrives only through
                // Events.
                _ = RunAsync(request.Url);
        }
        /// <summary>
        /// Асинхронный поток кадров сервера.
        /// </summary>
        public IAsyncEnumerable<SpeechSocketEvent> Events => events.Reader.ReadAllAsync();
        private async Task RunAsync(Uri url) {
                // Подключение ограничено по времени и отменяется при закрытии сокета.
                try {
                        // The linked token lets Close abort a connect in progress as well as
                        // enforcing the timeout.
                        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(closing.Token)) {
                                limit.CancelAfter(WebSocketSpeechTransport.ConnectTimeout);
                                await socket.ConnectAsync(url, limit.Token).ConfigureAwait(false);
                        }
                        // Opened is written only after a successful connect. A failed connect ends
                        // the stream with the closed exception and no Opened.
                        events.Writer.TryWrite(new SpeechSocketEvent.Opened());
                        var buffer = new byte[16 * 1024];
                        // Сообщение речевого сервера может быть дробным. Кадр целиком копится
                        // в памяти, иначе половина JSON читалась бы как отдельный кадр.
                        using var message = new MemoryStream();
                        while (true) {
                                var received = await socket.ReceiveAsync(buffer.AsMemory(), closing.Token).ConfigureAwait(false);
                                // After the server's close frame, CloseStatus holds its code,
                                // which is read below.
                                if (received.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                                message.Write(buffer, 0, received.Count);
                                if (received.EndOfMessage) {
                                        events.Writer.TryWrite(new SpeechSocketEvent.Text(
                                                System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)));
                                        // The stream's buffer is reused for the next message.
                                        message.SetLength(0);
                                }
                        }
                } catch (Exception) {
                        // Обрыв — обычный жизненный цикл, не необработанное исключение
                        // фонового потока. Статус закрытия сервера анализируется ниже.
                }
                var close = socket.CloseStatus;
                if (Finish(close.HasValue ? (int)close.Value : null)) await ReleaseAsync().ConfigureAwait(false);
        }
        public async Task SendAsync(byte[] data, CancellationToken cancellation = default) {
                // A send after the socket has finished fails without a close code.
                if (Volatile.Read(ref isFinished) != 0 || socket.State != System.Net.WebSockets.WebSocketState.Open) throw new SpeechSocketClosedException();
                try {
                        await socket.SendAsync(data.AsMemory(), System.Net.WebSockets.WebSocketMessageType.Binary, true, cancellation).ConfigureAwait(false);
                } catch (Exception exception) when (exception is System.Net.WebSockets.WebSocketException or ObjectDisposedException or InvalidOperationException) {
                        // Обрыв соединения обнаруживается уже при посылке, и диктовщик
                        // обязан считать такой сеанс закрытым по контракту интерфейса.
                        var close = socket.CloseStatus;
                        // Carries the server's close code if the server had already closed, so
                        // IsAuthFailure can be checked.
                        throw new SpeechSocketClosedException(close.HasValue ? (int)close.Value : null);
                }
        }

        // Закрытие после пропавшей сети жёстко ограничено.
        private async Task ReleaseAsync() {
                try {
                        // A close frame can be sent only while the output side is still open.
                        if (socket.State is System.Net.WebSockets.WebSocketState.Open or System.Net.WebSockets.WebSocketState.CloseReceived) {
                                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                                await socket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, limit.Token).ConfigureAwait(false);
                        }
                } catch (Exception) {
                        // Уже разорванное соединение нечего закрывать.
                }
                // The close frame is sent before the pending receive is cancelled and the socket
                // disposed.
                closing.Cancel();
                socket.Dispose();
        }
        private bool Finish(int? code) {
                // Close and the receive loop can both get here; only the first caller completes
                // the channel and releases the socket.
                if (Interlocked.Exchange(ref isFinished, 1) != 0) return false;
                // Readers of Events get queued frames first, then this exception ends their
                // enumeration.
                events.Writer.TryComplete(new SpeechSocketClosedException(code));
                return true;
        }
}
/// <summary>
/// Децимация float-звука к целевой частоте усреднением выборок. Состояние
/// накапливается между буферами захвата.
/// </summary>
public sealed class PcmDownsampler(double targetRate) {
        /// <summary>Целевая частота распознавания.</summary>
        public double TargetRate { get; } = targetRate;
        private double sourceRate;
        private long produced;
        private long consumed;
        private double sum;
        private int count;
        public short[] Push(AudioChunk chunk) {
                // The negated comparison also rejects NaN rates. State is left untouched and
                // nothing is emitted.
                if (!(chunk.SampleRate > 0) || !(TargetRate > 0)) return [];
                // sourceRate starts at 0, so the first chunk always takes this branch. A rate
                // change drops any partially averaged samples.
                if (chunk.SampleRate != sourceRate) {
                        // Частота устройства могла смениться в сеансе: состояние с
                        // прежней базой задавало бы темп выборок навсегда.
                        sourceRate = chunk.SampleRate;
                        produced = 0;
                        consumed = 0;
                        sum = 0;
                        count = 0;
                }
                // Повышения частоты нет: при исходной частоте ниже целевой каждая выборка идёт как есть.
                var ratio = Math.Max(1, sourceRate / TargetRate);
                var result = new List<short>((int)(chunk.Samples.Length / ratio) + 1);
                foreach (var value in chunk.Samples) {
                        sum += value;
                        count += 1;
                        consumed += 1;
                        // An output sample is emitted when the input count crosses the next
                        // multiple of the ratio. A fractional ratio therefore keeps its long-run
                        // pace without drift. At 44100 → 16000 the ratio is 2.75625, so outputs
                        // fall after 3, 6, 9, 12 inputs, and so on. At 48000 → 16000 every 3
                        // inputs are averaged.
                        if (consumed >= (produced + 1) * ratio) {
                                result.Add(Int16(sum / count));
                                produced += 1;
                                sum = 0;
                                count = 0;
                        }
                }
                return result.ToArray();
        }

        // Жёсткое ограничение амплитуды, как защита от выброса волнового файла.
        internal static short Int16(double value) {
                var stable = Math.Max(-1, Math.Min(1, value));
                // Negative values scale by 32768 and positive ones by 32767, so -1 maps to -32768
                // and 1 maps to 32767 without overflow.
                return stable < 0 ? (short)(stable * 32768) : (short)(stable * 32767);
        }
}
/// <summary>
/// Упаковка 16-битного PCM.
/// </summary>
public static class Pcm {
        /// <summary>Только PCM16 данные из 16-битных выборок, без WAV-заголовка.</summary>
        public static byte[] Bytes(ReadOnlySpan<short> samples) {
                var data = new byte[samples.Length * 2];
                for (var index = 0; index < samples.Length; index++) {
                        // The unchecked cast keeps the two's-complement bits, and the low byte is
                        // written first (little-endian). For example, -2 becomes 0xFFFE and is
                        // written as FE FF.
                        var word = unchecked((ushort)samples[index]);
                        data[index * 2] = (byte)word;
                        data[index * 2 + 1] = (byte)(word >> 8);
                }
                return data;
        }

        public static byte[] Wav(ReadOnlySpan<short> samples, int sampleRate) {
                var data = samples.Length * 2;
                using var memory = new MemoryStream(44 + data);
                var writer = new BinaryWriter(memory);
                writer.Write("RIFF"u8);
                // The RIFF size covers the whole file except the 8-byte RIFF id and size field.
                // 1000 samples give 2000 data bytes, a size of 2036 and a 2044-byte file.
                writer.Write(36 + data);
                writer.Write("WAVE"u8);
                writer.Write("fmt "u8);
                writer.Write(16);   // Размер блока форматa.
                writer.Write((short)1);   // Несжатый PCM.
                writer.Write((short)1);   // Моно.
                writer.Write(sampleRate);
                // Byte rate for mono 16-bit is two bytes per sample, so 16000 Hz gives 32000.
                writer.Write(sampleRate * 2);
                writer.Write((short)2);  // Выравнивание отсчёта.
                writer.Write((short)16);  // Бит на отсчёт.
                writer.Write("data"u8);
                writer.Write(data);
                writer.Write(Bytes(samples));
                // Flush before ToArray so everything BinaryWriter wrote is in the stream.
                writer.Flush();
                return memory.ToArray();
        }

        /// <summary>Уровень фрейма в единицах полного диапазона, для полоски.</summary>
        public static double Rms(ReadOnlySpan<float> samples) {
                if (samples.IsEmpty) return 0;
                double sum = 0;
                // Each value is widened to double before squaring so the sum keeps precision over
                // long frames.
                foreach (var value in samples) sum += (double)value * value;
                return Math.Sqrt(sum / samples.Length);
        }

        public static double Rms(ReadOnlySpan<short> samples) {
                if (samples.IsEmpty) return 0;
                double sum = 0;
                foreach (var sample in samples) {
                        // Dividing by 32768 makes the full negative scale exactly 1.0.
                        var value = sample / 32768.0;
                        sum += value * value;
                }
                return Math.Sqrt(sum / samples.Length);
        }
}
/// <summary>Скользящий RMS с фиксированным окном; накопление сохраняется между буферами.</summary>
public sealed class LevelMeter(double window) {
        /// <summary>Время усреднения уровня, секунды.</summary>
        public double Window { get; } = window;
        private double sumSquares;
        private int count;

        /// <summary>Уровни завершённых окон.</summary>
        public IReadOnlyList<double> Push(AudioChunk chunk) {
                if (!(chunk.SampleRate > 0)) return [];
                // The window is converted to samples for each chunk, with a minimum of 1. A 0.05 s
                // window at 48000 Hz is 2400 samples. Leftover samples carry into the next chunk.
                var span = Math.Max(1, (int)Math.Round(Window * chunk.SampleRate, MidpointRounding.AwayFromZero));
                var levels = new List<double>();
                foreach (var sample in chunk.Samples) {
                        sumSquares += (double)sample * sample;
                        count += 1;
                        if (count >= span) {
                                // The level is in the input sample's own units; no scaling is
                                // applied.
                                levels.Add(Math.Sqrt(sumSquares / count));
                                sumSquares = 0;
                                count = 0;
                        }
                }
                return levels;
        }

        /// <summary>Исходное состояние нужно перед переподключением к прежнему окну.</summary>
        public void Reset() {
                sumSquares = 0;
                count = 0;
        }
}
/// <summary>Детерминированный захват: тест подаёт данные сам, без оборудования и дрейфа времени.</summary>
public sealed class ScriptedMicrophone(MicrophoneFailure? failure = null) : IMicrophoneCapture {
        private readonly Lock gate = new();
        private System.Threading.Channels.Channel<AudioChunk>? channel;
        private int starts;
        private int stops;

        /// <summary>Число обращений запуска.</summary>
        public int Starts { get { using var scope = gate.EnterScope(); return starts; } }
        /// <summary>Число обращений остановки.</summary>
        public int Stops { get { using var scope = gate.EnterScope(); return stops; } }
        /// <summary>Открыт ли поток.</summary>
        public bool IsOpen { get { using var scope = gate.EnterScope(); return channel is not null; } }
        public Task<IAsyncEnumerable<AudioChunk>> StartAsync() {
                using var scope = gate.EnterScope();
                starts += 1;
                // Заданный отказ микрофона возвращается как ошибка запуска.
                if (failure is { } denied) return Task.FromException<IAsyncEnumerable<AudioChunk>>(new MicrophoneException(denied, denied.ToString()));
                // Completing the previous channel ends any reader still on it before it is
                // replaced.
                channel?.Writer.TryComplete();
                channel = System.Threading.Channels.Channel.CreateUnbounded<AudioChunk>();
                return Task.FromResult<IAsyncEnumerable<AudioChunk>>(channel.Reader.ReadAllAsync());
        }
        public Task StopAsync() {
                using var scope = gate.EnterScope();
                stops += 1;
                channel?.Writer.TryComplete();
                channel = null;
                return Task.CompletedTask;
        }

        /// <summary>Оборвать поток как при внешнем закрытии устройства.</summary>
        public void Disconnect() {
                using var scope = gate.EnterScope();
                channel?.Writer.TryComplete();
                channel = null;
        }

        /// <summary>Подать постоянный тон, нарезанный буферами как реальный захват.</summary>
        public void Feed(double seconds, float amplitude, double chunk = 0.1) {
                var remain = seconds;
                // The small threshold stops rounding leftovers from producing an extra near-empty
                // chunk. For example, 0.3 s in 0.1 s steps gives three chunks of 4800 samples.
                while (remain > 0.0001) {
                        var span = Math.Min(chunk, remain);
                        var samples = new float[(int)Math.Round(span * SampleRate, MidpointRounding.AwayFromZero)];
                        Array.Fill(samples, amplitude);
                        Feed(new AudioChunk(samples, SampleRate));
                        remain -= span;
                }
        }

        /// <summary>Подать произвольный буфер — для отрицательных проверок формата.</summary>
        public void Feed(AudioChunk chunk) {
                using var scope = gate.EnterScope();
                var open = channel;
                // Chunks fed while the stream is closed are dropped.
                if (open is null) return;
                open.Writer.TryWrite(chunk);
        }
        /// <summary>Штатная частота нормализованного захвата.</summary>
        public const double SampleRate = 48_000;
}
/// <summary>Детерминированный проигрыватель: очередь без реального устройства.</summary>
public sealed class ScriptedSpeechPlayer : ISpeechPlayer {
        private Action<double>? onLevel;
        private Action? onDrained;
        private readonly List<string> queue = [];
        private readonly List<string> played = [];

        public bool IsEchoFree { get; set; } = true;
        public IReadOnlyList<string> Queue => queue;
        public IReadOnlyList<string> Played => played;
        public int Clears { get; private set; }
        public bool IsShutDown { get; private set; }
        public bool IsPlaying => queue.Count > 0;
        public void Start(Action<double> onLevel, Action onDrained) { this.onLevel = onLevel; this.onDrained = onDrained; }
        public Task<SpeechClip> PrepareAsync(byte[] audio) => Task.FromResult(new SpeechClip(System.Text.Encoding.UTF8.GetString(audio)));
        /// <summary>
        /// Played keeps every enqueued clip; Clear and ShutDown empty only the queue.
        /// </summary>
        public void Enqueue(SpeechClip clip) { var text = clip.Payload as string ?? ""; queue.Add(text); played.Add(text); }
        public void Clear() { Clears += 1; queue.Clear(); }
        public void ShutDown() { IsShutDown = true; queue.Clear(); }

        /// <summary>Сымитировать естественное завершение очереди.</summary>
        public void Finish() { queue.Clear(); onDrained?.Invoke(); }

        /// <summary>Сымитировать поток уровня.</summary>
        public void Report(double level) => onLevel?.Invoke(level);
}
/// <summary>Детерминированный аудиопорт: сценарий подаёт кадры, тесты не ждут звукового устройства.</summary>
public sealed class ScriptedVoiceAudio : IVoiceAudio {
        private readonly List<VoiceConversationAudio> conversations = [];

        public ScriptedMicrophone DictationMicrophone { get; } = new();
        public int ConversationCount => conversations.Count;
        /// <summary>
        /// Requires at least one Conversation call first; the latest pair is returned.
        /// </summary>
        public ScriptedMicrophone ConversationMicrophone => (ScriptedMicrophone)conversations[^1].Microphone;
        public ScriptedSpeechPlayer Player => (ScriptedSpeechPlayer)conversations[^1].Player;

        public IMicrophoneCapture Dictation() => DictationMicrophone;

        public VoiceConversationAudio Conversation()
        {
                // Каждый сеанс непрерывного разговора получает собственную пару захвата и воспроизведения (для тестов).
                var audio = new VoiceConversationAudio(new ScriptedMicrophone(), new ScriptedSpeechPlayer());
                conversations.Add(audio);
                return audio;
        }
}
/// <summary>PCM-звук в диапазоне float для воспроизведения без декодера WAV.</summary>
public sealed record PcmSound(float[] Samples, int SampleRate) {
        /// <summary>Длительность звука в секундах.</summary>
        public double Duration => SampleRate <= 0 ? 0 : Samples.Length / (double)SampleRate;

        /// <summary>
        /// Чередующиеся 16-битные отсчёты в диапазоне float. Неполный хвост кадра
        /// отбрасывается; из каждого кадра берётся первый канал.
        /// </summary>
        public static PcmSound FromPcm16(ReadOnlySpan<byte> data, int channels, int sampleRate) {
                // A channel count of zero or less is treated as mono.
                var stride = Math.Max(1, channels) * 2;
                var samples = new float[data.Length / stride];
                for (var index = 0; index < samples.Length; index++) {
                        samples[index] = BinaryPrimitives.ReadInt16LittleEndian(data[(index * stride)..]) / 32768f;
                }
                return new PcmSound(samples, sampleRate);
        }
}
/// <summary>
/// WAV-декодер PCM и IEEE float.
/// Чанки идут подряд, с выравниванием к чётному смещению; размер чанка,
/// превышающий файл, усекается до фактических данных.
/// </summary>
public static class WavFile {
        private const int PcmFormat = 1;
        private const int       FloatFormat = 3;
        private const int ExtensibleFormat = 0xFFFE;

        /// <summary>Декод PCM и IEEE float WAV в диапазоне float.</summary>
        public static PcmSound? Read(ReadOnlySpan<byte> file) {
                if (file.Length < 12 || !file[..4].SequenceEqual("RIFF"u8) || !file.Slice(8, 4).SequenceEqual("WAVE"u8)) return null;
                var format = 0;
                var channels = 0;
                var rate = 0;
                var bits = 0;
                var offset = 12;
                // Fewer than 8 remaining bytes cannot hold a chunk header. A file without a data
                // chunk returns null.
                while (offset + 8 <= file.Length) {
                        var id = file.Slice(offset, 4);
                        var size = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(offset + 4));
                        var start = offset + 8;
                        // A declared chunk size larger than what remains is clamped to the bytes
                        // actually present. For example, a size of 1000 with 200 bytes left reads
                        // 200 bytes, so a truncated recording still decodes.
                        var length = (int)Math.Min(size, (uint)(file.Length - start));
                        var chunk = file.Slice(start, length);
                        // A fmt chunk shorter than 16 bytes is ignored.
                        if (id.SequenceEqual("fmt "u8) && chunk.Length >= 16) {
                                format = BinaryPrimitives.ReadUInt16LittleEndian(chunk);
                                channels = BinaryPrimitives.ReadUInt16LittleEndian(chunk[2..]);
                                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                                bits = BinaryPrimitives.ReadUInt16LittleEndian(chunk[14..]);
                                // WAVE_FORMAT_EXTENSIBLE: фактический формат отсчётов задаёт внутренний тег.
                                if (format == ExtensibleFormat && chunk.Length >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(chunk[24..]);
                        } else if (id.SequenceEqual("data"u8)) return Samples(chunk, format, channels, rate, bits);
                        // Chunks start on even offsets, so an odd length skips one pad byte. A
                        // 5-byte chunk at start 20 moves the next header to 26.
                        offset = start + length + (length & 1);
                }
                return null;
        }

        private static PcmSound? Samples(ReadOnlySpan<byte> data, int format, int channels, int rate, int bits) {
                // If no fmt chunk came before data, the fields are still zero and the input is
                // rejected here. The format check below rejects it as well.
                if (channels <= 0 || rate <= 0 || bits % 8 != 0) return null;
                var width = bits / 8;
                // IEEE float is accepted only at 32 bits. Any other width with format 3 fails the
                // PCM check.
                var floating = format == FloatFormat && width == 4;
                if (!floating && (format != PcmFormat || width is < 1 or > 4)) return null;
                var frame = width * channels;
                // Only the first channel of each frame is kept, and a partial trailing frame is
                // dropped. For stereo 16-bit the frame is 4 bytes, so 10 bytes yield 2 samples.
                var samples = new float[data.Length / frame];
                for (var index = 0; index < samples.Length; index++) {
                        var part = data.Slice(index * frame, width);
                        samples[index] = floating ? BinaryPrimitives.ReadSingleLittleEndian(part) : width switch {
                                1 => (part[0] - 128) / 128f,
                                2 => BinaryPrimitives.ReadInt16LittleEndian(part) / 32768f,
                                3 => (part[0] | part[1] << 8 | (sbyte)part[2] << 16) / 8_388_608f,
                                _ => BinaryPrimitives.ReadInt32LittleEndian(part) / 2_147_483_648f,
                        };
                }
                // A data chunk too short for one frame counts as unreadable, not as silence.
                return samples.Length is 0 ? null : new PcmSound(samples, rate);
        }
}
