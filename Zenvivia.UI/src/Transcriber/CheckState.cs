namespace Zenvivia.UI.Transcriber;

/// <summary>What a check glyph shows: empty, a tick, or a dash for a partial choice.</summary>
public enum CheckState { Unchecked, Checked, Mixed }
