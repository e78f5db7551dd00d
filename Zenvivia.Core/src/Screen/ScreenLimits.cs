namespace Zenvivia.Core.Screen;

using Zenvivia.Core.Chat;

/// <summary>
/// The caps the screen module enforces before a reading becomes an answer. They keep a screen full of
/// middleware menus and image grids from exploding a reply; the provider's own limits are the same kind
/// of bound. The values are deliberately generous for a readable window and hostile to accidents.
/// </summary>
public sealed record ScreenLimits
{
    /// <summary>Elements in one describe outline before it says more.</summary>
    public int OutlineElements { get; init; } = 250;

    /// <summary>Characters in one describe outline before it says more.</summary>
    public int OutlineCharacters { get; init; } = 10000;

    /// <summary>Characters in one element's label.</summary>
    public int LabelLength { get; init; } = 80;

    /// <summary>Characters in one element's value.</summary>
    public int ValueLength { get; init; } = 160;

    /// <summary>Characters in a URL or a navigation request.</summary>
    public int UrlLength { get; init; } = 100;

    /// <summary>Characters in one element's value when it has the focus. Higher than
    /// <see cref="ValueLength"/>, because the composer the user is typing into is what a dictation or
    /// an editing request is about; every other element is cut at the lower bound.</summary>
    public int FocusedValueLength { get; init; } = 4000;

    /// <summary>Elements a bounded walk visits before it stops.</summary>
    public int ReadNodes { get; init; } = 3000;

    /// <summary>Depth a bounded walk descends before it stops.</summary>
    public int ReadDepth { get; init; } = 40;

    /// <summary>Children of one element a bounded walk visits.</summary>
    public int ReadChildren { get; init; } = 300;

    /// <summary>How long one bounded walk may run before it returns what it has.</summary>
    public TimeSpan ReadTime { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>Longest edge a captured image is drawn at. GPT-4o's image tile is 512 pixels; this is
    /// a little past three tiles, enough to read text on a screen and not enough to waste a buyer's
    /// tokens on detail nobody is asking about. A smaller window is not enlarged.</summary>
    public int ImageEdge { get; init; } = 1568;

    /// <summary>Longest edge a capture is taken at before it is scaled. A display is wider than the
    /// one window anyone asked about, and the image is the window's few hundred pixels drawn out of
    /// it; the full-width capture is ten megabytes of mostly empty space between the screen corners.
    /// 3200 draws a 1512 pixel display at double size, which is sharper than GPT-4o's 512 pixel tile
    /// uses and still a readable file. A smaller display is not enlarged.</summary>
    public int CaptureEdge { get; init; } = 3200;

    /// <summary>How many windows a screenshot of the whole desktop will capture before it stops. An
    /// all-windows capture is one PNG per window and a multimodal turn spends a pixel budget per
    /// image, so the cap is what keeps "what's on my desktop" from becoming four frontmost browser
    /// windows and a menu bar clock.</summary>
    public int ScreenshotWindows { get; init; } = 4;

    /// <summary>Image bytes a capture may carry into a reply.</summary>
    public int ImageBytes { get; init; } = 500_000;

    /// <summary>Text lines recognition returns from one image.</summary>
    public int RecognizedLines { get; init; } = 250;

    /// <summary>Characters recognition keeps from one image.</summary>
    public int RecognizedCharacters { get; init; } = 8000;

    /// <summary>Characters kept from one recognized line.</summary>
    public int RecognizedLineLength { get; init; } = 200;

    /// <summary>Applications a list returns. A Mac runs more launcher-registered applications than
    /// anyone wants a reply to read, and the ones with a window are what a listing is for; the
    /// provider's own limit is the same kind of bound this one is.</summary>
    public int Applications { get; init; } = 40;

    /// <summary>Installed applications one find examines at most. Each entry costs its bundle's
    /// metadata to read, so the search is bounded by what it looks at as well as what it returns; a
    /// miss says the cap was reached when there were more left to look at.</summary>
    public int InstalledApplications { get; init; } = 300;

    /// <summary>Windows one application may list.</summary>
    public int WindowsPerApplication { get; init; } = 30;

    /// <summary>Characters kept from one list line. Titles are outside documents, and a custom title
    /// bar can be arbitrarily long; the same bound every element value gets.</summary>
    public int TitleLength { get; init; } = 100;

    /// <summary>Characters a command's output may carry into a reply. Sized like
    /// <see cref="SetTextLength"/> rather than <see cref="ValueLength"/>, because command output is
    /// exactly what the user asked for and text an element reports is incidental.</summary>
    public int CommandOutput { get; init; } = 4000;

    /// <summary>Characters a set may insert into an element at once.</summary>
    public int SetTextLength { get; init; } = 20000;

    /// <summary>Characters a typing action may send in one turn.</summary>
    public int TypedTextLength { get; init; } = 2000;

    /// <summary>Key chords one automation plan may carry.</summary>
    public int KeyChords { get; init; } = 20;

    /// <summary>The normal screen caps.</summary>
    public static readonly ScreenLimits Standard = new();
}
