using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace Zenvivia.UI.Projects;

// Owns the visual-tree lifetime of one project screen.
// Subscribes to the hub's pulses only while attached.
public class ProjectsHost : UserControl
{
	private ProjectsHub? hub;
	private bool isRefreshing;
	private bool isStale;
	private readonly Scope scope = new();

	public ProjectsHost()
	{
	}

	// Code-built screens compose their tree right away.
	internal ProjectsHost(ProjectsHub hub, Func<Control> build) => Compose(hub, build);

	// Builds this screen's tree in the host's scope, and subscribes to the
	// hub only when the host is already attached.
	internal void Compose(ProjectsHub source, Func<Control> build)
	{
		// Detach from the previous hub so its pulses stop refreshing this screen.
		if (hub != null) hub.Pulsed -= Refresh;
		hub = source;
		Content = Ui.In(scope, build);
		if (this.IsAttachedToVisualTree()) hub.Pulsed += Refresh;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		if (hub == null) return; // Nothing to listen to until Compose runs.
		// Removing first prevents a double subscription when Compose already subscribed.
		hub.Pulsed -= Refresh;
		hub.Pulsed += Refresh;
		// Catch up on pulses missed while detached before background work starts.
		Refresh();
		scope.Activate();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		if (hub != null) hub.Pulsed -= Refresh;
		scope.Deactivate();
	}

	protected void Refresh()
	{
		// A pulse that arrives during a refresh only marks it stale. The loop then runs again
		// instead of recursing.
		if (isRefreshing) { isStale = true; return; }
		isRefreshing = true;
		try
		{
			do { isStale = false; scope.Run(); }
			while (isStale);
		}
		finally { isRefreshing = false; }
	}
}
