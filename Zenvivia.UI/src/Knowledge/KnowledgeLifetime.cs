/*
 * Wraps one cancellation source whose token and closed flag are shared by the knowledge models.
 */
namespace Zenvivia.UI.Knowledge;

internal sealed class KnowledgeLifetime
{
    private readonly CancellationTokenSource source = new();

    public CancellationToken Token => source.Token;
    public bool IsClosed => source.IsCancellationRequested;

    public void Close() => source.Cancel();
}
