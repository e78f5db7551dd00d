using System.Threading;

namespace Zenvivia.Core.Local;

/// <summary>
/// Thread-safe map of in-flight Neurocode commands keyed by the call id —
/// lets a stop kill the process behind a running generation and lets a
/// shell close stop everything still registered.
/// </summary>
internal sealed class ProcessRegistry
{
    private readonly Lock gate = new();
    private readonly Dictionary<string, Entry> entries = new();

    // Calls stopped before their command was registered: the registration
    // then stops the command at once. Cleared with the call's other traces.
    private readonly HashSet<string> stoppedCalls = new();

    private sealed record Entry(RunningCommand Command, string WorkspaceId);

    public void Register(RunningCommand command, string callId, string workspaceId)
    {
        bool alreadyStopped;
        using (gate.EnterScope())
        {
            // Registering a call id again replaces the earlier entry, which Stop and StopAll can
            // then no longer reach.
            entries[callId] = new Entry(command, workspaceId);
            alreadyStopped = stoppedCalls.Contains(callId);
        }

        // A Stop that beat the registration stops the freshly started command
        // at once.
        if (alreadyStopped)
        {
            command.Stop();
        }
    }

    public void Unregister(string callId)
    {
        using (gate.EnterScope())
        {
            entries.Remove(callId);
            stoppedCalls.Remove(callId);
        }
    }

    public void Stop(string callId)
    {
        RunningCommand? command;
        using (gate.EnterScope())
        {
            // This is recorded even when nothing is registered yet, so a later Register for this
            // id stops its command. Only Unregister clears the mark.
            stoppedCalls.Add(callId);
            command = entries.GetValueOrDefault(callId)?.Command;
        }

        command?.Stop();
    }

    public int StopAll()
    {
        List<RunningCommand> commands;
        using (gate.EnterScope())
        {
            commands = entries.Values.Select(entry => entry.Command).ToList();
        }

        // Stops a snapshot outside the lock. Entries stay registered, and later registrations are
        // neither stopped nor counted.
        foreach (var command in commands)
        {
            command.Stop();
        }

        return commands.Count;
    }
}
