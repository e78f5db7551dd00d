/*
 * Keeps a scope's UI updaters, background tasks and child scopes, and ties the tasks to a
 * cancellation source that exists only while the scope is active. Activate creates the source,
 * starts each registered task with its token and then activates the children. Deactivate clears
 * the source, cancels and disposes it, then deactivates the children. Tasks added while the scope
 * is active start at once. Run calls the updaters whether or not the scope is active.
 */
namespace Zenvivia.UI.Projects;

/// <summary>
/// Обновления UI и фоновые задачи, которые работают, пока scope активен.
/// Дочерние scope активируются и деактивируются вместе с родителем.
/// </summary>
internal sealed class Scope
{
    /// <summary>
    /// Non-null exactly while the scope is active; its token is handed to every task started here.
    /// </summary>
    private CancellationTokenSource? life;

    private readonly List<Action> updaters = new();
    private readonly List<Scope> children = new();
    private readonly List<Func<CancellationToken, Task>> tasks = new();

    public bool IsActive => life is not null;

    public void Add(Action updater)
        => updaters.Add(updater);

    public void AddTask(Func<CancellationToken, Task> work)
    {
        tasks.Add(work);
        // A task added while inactive is only stored, and it starts on the next Activate.
        if (life is not null)
            Start(work, life.Token);
    }

    /// <summary>Вызвать все зарегистрированные обновления.</summary>
    public void Run()
    {
        // Count is read on each pass, so an updater added by another updater during Run is also
        // called in the same pass.
        for (var i = 0; i < updaters.Count; i++)
            updaters[i]();
    }

    public Scope Child()
    {
        var child = new Scope();
        // The child is not activated here; under an already active parent it stays inactive until
        // it is activated directly or the parent is deactivated and activated again.
        children.Add(child);
        return child;
    }

    public void Remove(Scope child)
    {
        // Deactivating first cancels the tasks of the child and its descendants even if the child
        // was not in this list.
        child.Deactivate();
        children.Remove(child);
    }

    public void Activate()
    {
        if (life is not null)
            return;
        life = new CancellationTokenSource();
        // Snapshots let a starting task call AddTask or Child without changing a list during
        // enumeration; a task added that way starts through AddTask, because life is already set.
        foreach (var task in tasks.ToArray())
            Start(task, life.Token);
        foreach (var child in children.ToArray())
            child.Activate();
    }

    public void Deactivate()
    {
        if (life is null)
            return;
        var previous = life;
        // The field is cleared before Cancel, so cancellation callbacks see IsActive as false and
        // AddTask from them does not start work on the token being disposed.
        life = null;
        previous.Cancel();
        previous.Dispose();
        foreach (var child in children.ToArray())
            child.Deactivate();
    }

    private static void Start(Func<CancellationToken, Task> work, CancellationToken cancellation) => Ui.Guard(work(cancellation));
}
