/*
 * Record equality compares both fields, so differing serials make otherwise identical seeks
 * distinct.
 */
namespace Zenvivia.UI.Transcriber;

public sealed record SeekRequest(double Seconds, int Serial);
