// Part of the stand-in for the Windows desktop behind screen control (a stand-in, not a real desktop):
// the control indicator drawn over it, which here only keeps what it was asked to show.
using Zenvivia.Core.Screen;

namespace Zenvivia.StubDesktop;

public sealed class StandInIndicator : IControlIndicating
{
    public ControlSnapshot? Shown { get; private set; }
    public List<PointerTrail> Trails { get; } = [];

    public Task PresentAsync(ControlSnapshot snapshot)
    {
        Shown = snapshot.IsVisible ? snapshot : null;
        return Task.CompletedTask;
    }

    public Task<IReadOnlySet<uint>> PassthroughWindowIdsAsync() => Task.FromResult<IReadOnlySet<uint>>(new HashSet<uint>());

    public Task TraceAsync(PointerTrail trail)
    {
        Trails.Add(trail);
        return Task.CompletedTask;
    }
}
