/*
 * Holds replaceable delay and clock functions, defaulting to Task.Delay and the local current
 * time.
 */
using System.Threading;
using System.Threading.Tasks;
namespace Zenvivia.UI.Projects;
public sealed record ModelEnvironment
{
public Func<TimeSpan, CancellationToken, Task> Sleep
{
get;
init;
}
    = Task.Delay;
public Func<DateTimeOffset> Now
{
get;
init;
}
    = () => DateTimeOffset.Now;
}
