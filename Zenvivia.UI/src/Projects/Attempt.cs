/*
 * Runs an asynchronous call and returns its failure as a value rather than throwing. Cancellation
 * is excluded by the filter and still propagates. OrNull turns any other failure into null.
 */
using System.Threading.Tasks;
namespace Zenvivia.UI.Projects;
public readonly record struct Attempt<T>(T Value, Exception? Error)
{
public bool IsSuccess => Error is null;
public bool TryGet(out T value)
{
value = Value;
return Error is null;
}
}
public static class Attempt
{
public static async Task<Attempt<T>> Of<T>(
Func<Task<T>> work)
{
try
{
return new Attempt<T>(await work(), null);
}
catch (Exception fault) when (fault is not OperationCanceledException)
{
// On failure Value is default, so read it only after checking IsSuccess or TryGet.
return new Attempt<T>(default!, fault);
}
}
public static async Task<T?> OrNull<T>(
Func<Task<T>> work)
where T : class
{
var attempt = await Of(work);
return attempt.IsSuccess ? attempt.Value : null;
}
}
