/*
 * Binding problems are collected while a view is on screen: constructing the class swaps it in as
 * Avalonia's global log sink, and Dispose puts the earlier sink back, so use it in a using scope.
 * Only Binding-area entries at Warning or above are kept. Each entry becomes one string of
 * template, values and source, and the list is locked on every write and read.
 */
using Avalonia.Logging;

namespace Zenvivia.Tests.Knowledge;

/// <summary>Collects the binding warnings and errors Avalonia logs while a view is on screen.</summary>
public sealed class BindingLog : ILogSink, IDisposable
{
    private readonly ILogSink? previous = Logger.Sink;
    private readonly List<string> messages = [];

    public BindingLog() => Logger.Sink = this;

    public IReadOnlyList<string> Messages
    {
        get
        {
            // Returns a copy, so callers can enumerate it while logging goes on.
            lock (messages) return [.. messages];
        }
    }

    public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area)) return;
        lock (messages) messages.Add(messageTemplate + " " + string.Join(", ", propertyValues) + " (" + source + ")");
    }

    public void Dispose() => Logger.Sink = previous;
}
