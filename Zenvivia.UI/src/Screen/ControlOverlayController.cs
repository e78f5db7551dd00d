using Avalonia.Threading;
using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Слой управления поверх управляемого окна: рамка и подпись по снимкам
/// управления, слежение за окном и трасса указателя. Всё применяется на потоке
/// интерфейса.
/// </summary>
public sealed class ControlOverlayController : IControlIndicating, IDisposable
{
	private readonly ScreenControl control;
	private readonly IWindowSystem windows;
	private readonly Func<IReadOnlyList<ScreenArea>> screens;
	private readonly Func<Action, Task> onUiThread;
	private readonly TimeSpan trackingInterval;
	private readonly IOverlayPanels panels;

	private CancellationTokenSource? tracking;
	private uint? trackedWindow;

	public ControlOverlayController(
		ScreenControl control,
		IWindowSystem windows,
		ControlOverlayModel model,
		IOverlayPanels panels,
		Func<IReadOnlyList<ScreenArea>> screens,
		Func<Action, Task>? onUiThread = null,
		TimeSpan? trackingInterval = null)
	{
		this.control = control;
		this.windows = windows;
		this.panels = panels;
		this.screens = screens;
		// Runs the action on the Avalonia UI thread by default. Another runner can be passed in,
		// for example one that runs the action inline.
		this.onUiThread = onUiThread ?? (action => Dispatcher.UIThread.InvokeAsync(action).GetTask());
		// Polls every 0.1 s by default. A zero or negative interval turns tracking off (see
		// StartTracking).
		this.trackingInterval = trackingInterval ?? TimeSpan.FromSeconds(0.1);
		Model = model;
		model.OnStop = control.Stop;
		model.OnResume = control.Resume;
	}

	/// <summary>Модель выезжающего меню состояния.</summary>
	public ControlOverlayModel Model { get; }

	/// <summary>
	/// Управляемое окно пропало: подпись показана отдельной плашкой у края экрана.
	/// </summary>
	public bool IsWindowAway { get; private set; }

	/// <summary>Последнее размещение слоя; null, пока управления нет или окно пропало.</summary>
	public OverlayPlacement? Placement { get; private set; }

	/// <inheritdoc />
	public Task PresentAsync(ControlSnapshot snapshot) =>
		onUiThread(() => Present(snapshot));

	/// <summary>
	/// Применение снимка — только на потоке интерфейса. Новое окно запускает
	/// слежение заново; без видимого управления слой скрывается.
	/// </summary>
	private void Present(ControlSnapshot snapshot)
	{
		Model.Snapshot = snapshot;
		if (snapshot.IsVisible && snapshot.Target is { } target)
		{
			// Only a different window restarts the poll loop and clears the away flag. A new
			// snapshot for the same window keeps both.
			if (trackedWindow != target.WindowId)
			{
				trackedWindow = target.WindowId;
				IsWindowAway = false;
				StartTracking();
			}

			if (IsWindowAway)
				PlaceLabelAlone();
			else
				Place(target.Frame);
		}
		else
		{
			StopTracking();
			trackedWindow = null;
			IsWindowAway = false;
			Placement = null;
			panels.Hide();
		}
	}

	/// <summary>
	/// Окна слоя, сквозь которые проходит курсор мыши; читаются на потоке интерфейса.
	/// </summary>
	public async Task<IReadOnlySet<uint>> PassthroughWindowIdsAsync()
	{
		IReadOnlySet<uint> ids = new HashSet<uint>();
		// The ids are copied on the UI thread, so callers on other threads get a snapshot rather
		// than the panels' live collection.
		await onUiThread(() => ids = new HashSet<uint>(panels.PassthroughWindowIds)).ConfigureAwait(false);
		return ids;
	}

	/// <summary>
	/// Вспышка трассы указателя; ничего не делает, пока управления не видно.
	/// </summary>
	public Task TraceAsync(PointerTrail trail) =>
		onUiThread(() =>
		{
			if (Model.Snapshot.IsVisible)
				panels.ShowTrail(ControlOverlayLayout.Trail(trail));
		});

	/// <summary>
	/// Размещение слоя вокруг рамки окна: обрамление с отступом и подпись
	/// измеренного размера.
	/// </summary>
	private void Place(ScreenRect windowFrame)
	{
		Placement = ControlOverlayLayout.Placement(windowFrame, panels.LabelSize, screens());
		panels.Show(Placement.Frame, Placement.Label);
	}

	/// <summary>
	/// Окно пропало: рамки нет, подпись — отдельной плашкой у края экрана.
	/// </summary>
	private void PlaceLabelAlone()
	{
		Placement = null;
		panels.Show(null, ControlOverlayLayout.DetachedLabel(panels.LabelSize, screens()));
	}

	/// <summary>
	/// Повторная проверка окна вне потока интерфейса: окно сдвинулось — рамка
	/// следует за ним, пропало — остаётся только подпись. Условия перепроверяются
	/// на потоке интерфейса перед применением — состояние могло смениться за время
	/// опроса.
	/// </summary>
	internal async Task RefreshAsync()
	{
		uint? wanted = null;
		// Reads on the UI thread which window to look for. The window list itself is fetched off
		// that thread.
		await onUiThread(() => wanted = Model.Snapshot.IsVisible ? trackedWindow : null)
			.ConfigureAwait(false);
		if (wanted is not { } id) return;

		var windows = await this.windows
			.WindowsAsync(default)
			.ConfigureAwait(false);
		var current = windows.FirstOrDefault(window => window.Id == id);

		await onUiThread(() =>
		{
			// While the list was being fetched, the target window may have changed or control may
			// have been hidden. In that case the result is stale and is dropped.
			if (trackedWindow != id || !Model.Snapshot.IsVisible) return;

			if (current is null)
			{
				IsWindowAway = true;
				PlaceLabelAlone();
				return;
			}

			IsWindowAway = false;
			// Only a real move updates the snapshot and tells the control the new frame. An
			// unmoved window is just placed again.
			if (Model.Snapshot.Target is { } target && current.Frame != target.Frame)
			{
				Model.Snapshot = Model.Snapshot with
				{
					Target = target with { Frame = current.Frame },
				};
				control.SetTargetFrame(current.Frame);
			}

			Place(current.Frame);
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Слежение за окном — вне потока интерфейса, пока идёт управление; при
	/// нулевом интервале выключено.
	/// </summary>
	private void StartTracking()
	{
		// Any previous loop is cancelled first, so at most one poll loop runs.
		StopTracking();
		if (trackingInterval <= TimeSpan.Zero) return;

		var stop = new CancellationTokenSource();
		tracking = stop;
		// Not awaited. TrackAsync catches its own failures.
		_ = TrackAsync(stop.Token);
	}

	private void StopTracking()
	{
		tracking?.Cancel();
		tracking?.Dispose();
		tracking = null;
	}

	private async Task TrackAsync(CancellationToken stop)
	{
		// Any failure other than OutOfMemoryException ends the loop silently. Polling resumes only
		// when a different window is presented.
		try
		{
			while (!stop.IsCancellationRequested)
			{
				// Waits before the first poll, because Present has already placed the frame.
				await Task.Delay(trackingInterval, stop).ConfigureAwait(false);
				await RefreshAsync().ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
		}
	}

	public void Dispose()
	{
		StopTracking();
	}
}
