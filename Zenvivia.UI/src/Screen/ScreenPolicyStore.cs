using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Zenvivia.Core;
using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// The saved screen policy: `screen.json` in the data directory, read at creation
/// and written by each change. An unreadable file reads as the default, less
/// trusting policy, and `WasUnreadable` says so.
sealed class ScreenPolicyStore
{
    public const string FileName = "screen.json";

    /// <summary>
    /// This stands only when no file exists. A file that exists but cannot be used gives a default
    /// `new ScreenPolicy()` instead.
    /// </summary>
    public static readonly ScreenPolicy Initial = new() { IsEnabled = true };

    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string filePath;
    private readonly bool isAllowed;
    private ScreenPolicy policy = Initial;
    /// <summary>
    /// The lock guards only the in-memory field. File writes happen outside it.
    /// </summary>
    private readonly System.Threading.Lock gate = new();

    public ScreenPolicyStore(string directory, bool isAllowed)
    {
        filePath = Path.Combine(directory, FileName);
        this.isAllowed = isAllowed;

        try
        {
            if (File.Exists(filePath))
            {
                if (ScreenPolicy.FromJson(Json.Parse(File.ReadAllBytes(filePath))) is { } saved)
                {
                    policy = saved;
                }
                else
                {
                    policy = new ScreenPolicy();
                    WasUnreadable = true;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read and access errors count the same as malformed content. Any other exception
            // leaves the constructor.
            policy = new ScreenPolicy();
            WasUnreadable = true;
        }
    }

    // Set when the file on disk existed but could not be used; the default policy
    // then stands.
    public bool WasUnreadable { get; }

    public ScreenPolicy Policy { get { using (gate.EnterScope()) { return policy; } } }

    // What the app actually enforces: when screen access is not allowed, the master
    // switch is off, however it was saved.
    public ScreenPolicy Effective
    {
        get
        {
            using (gate.EnterScope())
            {
                // The `with` copy leaves the stored policy untouched, so Policy still returns what
                // was saved.
                return isAllowed ? policy : policy with { IsEnabled = false };
            }
        }
    }

    public void Save(ScreenPolicy changed)
    {
        using (gate.EnterScope())
        {
            // The in-memory policy changes before the write, so it stands even if the write below
            // throws.
            policy = changed;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // The temporary file sits next to the target, so the move stays within one directory.
            var temporary = filePath + ".part";
            File.WriteAllBytes(temporary, Encoding.UTF8.GetBytes(changed.ToJson().ToJsonString(Plain)));

            // Atomic replace: a power cut between the write and the move must leave
            // the previous boundary intact, not a half-file (the loader would read it
            // as "unreadable" and fall back to the default policy).
            File.Move(temporary, filePath, overwrite: true);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or NotSupportedException)
        {
            // Callers need to catch only IOException for any failure in saving.
            throw new IOException(exception.Message, exception);
        }
    }
}
