/*
 * Drives a render loop for a Skia renderer by raising Rendering on a timer at a chosen frame rate.
 * The constructor creates one of two timers. Given a DispatcherProxy, it uses a DispatcherTimer on
 * the wrapped WPF dispatcher; otherwise it uses a System.Timers.Timer whose ticks are marshalled
 * through the renderer's dispatcher. StartRenderLoop and StopRenderLoop switch both the timer and
 * the flag that HandleTick checks.
 */
using OblaRo.Threading;
using SkiaSharp;
using System;
using System.Windows;
using System.Windows.Threading;

using WinFormsTimer = System.Timers.Timer;

namespace OblaRo.Graphics;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IInteractiveRenderer))]
public class InteractiveWpfRenderer : SkiaRenderer, IWpfRenderer, IInteractiveRenderer
{
	public InteractiveWpfRenderer()
		: this(new WriteableBitmapRenderTarget(), SynchronousDispatcher.Default)
	{ }

	public InteractiveWpfRenderer(IDispatcher dispatcher)
		: this(new WriteableBitmapRenderTarget(), dispatcher)
	{ }

	public InteractiveWpfRenderer(ISkiaRenderTarget target)
		: this(target, SynchronousDispatcher.Default)
	{ }

	public InteractiveWpfRenderer(ISkiaRenderTarget target, IDispatcher dispatcher)
		: base(target, dispatcher)
	{
		if (dispatcher is DispatcherProxy dp)
		{
			_dispatcherTimer = new(DispatcherPriority.Render, dp.Source);
			_dispatcherTimer.Tick += HandleTick;
		}
		else
		{
			_timer = new WinFormsTimer()
			{
				AutoReset = true,
				Enabled = false
			};
			_timer.Elapsed += HandleTick;
		}

		// 60 frames per second sets the interval to 1000 / 60 ≈ 16.67 ms. The parameterless
		// constructor passes SynchronousDispatcher.Default and so takes the System.Timers.Timer
		// branch.
		FrameRate = 60;
	}

	public void StartRenderLoop()
	{
		if (!IsRenderLoopRunning)
		{
			_timer?.Start();
			_dispatcherTimer?.Start();
			IsRenderLoopRunning = true;
		}
	}

	public void StopRenderLoop()
	{
		if (IsRenderLoopRunning)
		{
			_timer?.Stop();
			_dispatcherTimer?.Stop();
			IsRenderLoopRunning = false;
		}
	}

	public bool IsRenderLoopRunning { get; private set; }

	public event EventHandler? Rendering;

	/// <summary>
	/// Converts to and from the timer interval. A rate of 0 gives an infinite interval, which both
	/// timer types reject with an exception.
	/// </summary>
	public float FrameRate
	{
		get
		{
			if (_timer is { } winFormsTimer)
				return (float)(1_000d / winFormsTimer.Interval);
			if (_dispatcherTimer is { } dispatcherTimer)
				return (float)(1_000d / dispatcherTimer.Interval.TotalMilliseconds);

			throw CreateExceptionNoTimerAvailable();
		}
		set
		{
			if (_timer is { } winFormsTimer)
				winFormsTimer.Interval = 1_000d / value;
			else if (_dispatcherTimer is { } dispatcherTimer)
				dispatcherTimer.Interval = TimeSpan.FromMilliseconds(1_000d / value);
			else
				throw CreateExceptionNoTimerAvailable();
		}
	}

	public TimeSpan FrameTime
	{
		get
		{
			if (_timer is { } winFormsTimer)
				return TimeSpan.FromMilliseconds(winFormsTimer.Interval);
			if (_dispatcherTimer is { } dispatcherTimer)
				return dispatcherTimer.Interval;

			throw CreateExceptionNoTimerAvailable();
		}
		set
		{
			if (_timer is { } winFormsTimer)
				winFormsTimer.Interval = value.TotalMilliseconds;
			else if (_dispatcherTimer is { } dispatcherTimer)
				dispatcherTimer.Interval = value;
			else
				throw CreateExceptionNoTimerAvailable();
		}
	}

	private static Exception CreateExceptionNoTimerAvailable() => throw new InvalidOperationException("No timer available");

	private void HandleTick(object? sender, EventArgs e)
	{
		// The flag drops ticks that arrive after StopRenderLoop. A DispatcherTimer already ticks
		// on the UI thread, so Rendering is raised directly. The thread-pool timer instead copies
		// the handler and invokes it through the dispatcher.
		if (IsRenderLoopRunning)
		{
			if (_dispatcherTimer != null)
				Rendering?.Invoke(this, EventArgs.Empty);
			else if (Rendering is { } handler)
				Dispatcher.Invoke(() => handler(this, EventArgs.Empty));
		}
	}
	
	/// <summary>
	/// The target given to the constructor must implement IWriteableBitmapRenderTarget, or reading
	/// this property throws InvalidCastException.
	/// </summary>
	public new IWriteableBitmapRenderTarget Target => (IWriteableBitmapRenderTarget)base.Target;

	private readonly DispatcherTimer? _dispatcherTimer;
	private readonly WinFormsTimer?   _timer;
}
