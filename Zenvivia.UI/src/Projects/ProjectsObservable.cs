/*
 * Base for project view models: each change raises an empty-name property notification, then
 * StateChanged, then pulses the owning hub if one is set.
 */
using Zenvivia.UI.Design;
using System.Collections.Generic;
namespace Zenvivia.UI.Projects;
public abstract class ProjectsObservable : Observable
{
protected internal ProjectsHub? Root
{
get;
protected set;
}
public event System.Action? StateChanged;
protected internal void Changed()
{
Raise(string.Empty);
StateChanged?.Invoke();
Root?.Pulse();
}
protected bool Change<T>(ref T field, T value)
{
// Equal values return false and notify nobody.
if (EqualityComparer<T>.Default.Equals(field, value))
return false;
field = value;
Changed();
return true;
}
}
