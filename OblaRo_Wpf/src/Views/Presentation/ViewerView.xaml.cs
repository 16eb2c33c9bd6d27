/*
 * Code-behind for a docked viewer panel that connects canvas layout, mouse input and a go-to text
 * field to the viewer's view model. On each layout pass it checks whether the canvas render bounds
 * changed; if so, it decides whether the toolbar spacer fits and passes the new size and display
 * to the view model. A press-and-hold path plays the timeline and pauses it on mouse-up. The go-to
 * field is enabled and focused on demand and disabled with its text cleared afterwards.
 */
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using OblaRo.Controls;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Settings;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Mouse = System.Windows.Input.Mouse;
using OblaRo.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace OblaRo.Views.Presentation;

[ServiceRegistration]
[DockablePresentation(Position = DockPosition.DockedLeft | DockPosition.DockedTop, InsertAtBeginning = true)]
public partial class ViewerView : ViewerViewBase
{
	/// <summary>
	/// Last bounds passed to the view model; comparing against it keeps repeated layout passes from
	/// reassigning the same size.
	/// </summary>
	private Extent _previousRenderBounds;
	private DateTime? _mouseDownTime;
	private bool _playingByLongPress;

	public ViewerView() => InitializeComponent();

	private void HandleLayoutUpdated(object sender, EventArgs e)
	{
		IViewerViewModel vm = ViewModel;
		CanvasControl renderView = CanvasControl;

		if (vm is null || !IsVisible || renderView is null)
			return;
		if (!CanvasControl.TryGetRenderBounds(out Extent renderBounds) ||
			renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset()))
		{
			return;
		}

		double desiredWidth = VideoTunerToolbar.Items
			.OfType<FrameworkElement>()
			.Sum(i => i.DesiredSize.Width);
		// Example: items summing 400 at UI scale 1 give 417; with the spacer collapsed another 85
		// makes 502, so the spacer reappears only once the view is wider than that.
		desiredWidth += 17 * vm.AppSettings.Presentation.ViewerToolbarSettings.UIScale;
		if (!VideoTunerToolbarSpacer.IsVisible)
			desiredWidth += 85;

		double actualWidth = ActualWidth;
		bool spacerVisible = desiredWidth < actualWidth;
		VideoTunerToolbarSpacer.Visibility = spacerVisible
			? Visibility.Visible
			: Visibility.Collapsed;

		_previousRenderBounds = renderBounds;
		vm.AvailableSize = renderBounds.Size;
		vm.ShownOn = (vm.NavigationService as IWpfNavigationService)?.GetDisplay(this);
	}

	protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
	{
		// Nulling this makes any pending long-press check fail, and playback is paused only if a
		// long press started it.
		_mouseDownTime = null;

		IViewerViewModel vm = ViewModel;
		if (vm is not null && _playingByLongPress)
			vm.Content.Timeline.Pause();
		_playingByLongPress = false;

		base.OnPreviewMouseUp(e);
	}

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
		base.OnPreviewMouseDown(e);
		SetGoToActive(false, true);
	}

	private async Task PlayWhileLongPressed(DateTime time)
	{
		// After 500 ms, play only if the same press is still recorded, meaning no mouse-up has
		// cleared it; the check runs on the UI thread through the dispatcher.
		await Task.Delay(500);
		await Dispatcher.InvokeAsync
		(
			() =>
			{
				IViewerViewModel vm = ViewModel;
				if (vm is not null && _mouseDownTime == time)
				{
					_playingByLongPress = true;
					vm.Content.Timeline.ResetCueRange();
					vm.Content.Timeline.Play();
				}
			}
		);
	}

	private void SetGoToActive(bool isActive, bool clearText)
	{
		if (!isActive)
			GoToField.IsEnabled = false;
		else
		{
			GoToField.IsEnabled = true;
			GoToField.Focus();
		}

		if (clearText)
		{
			IViewerViewModel vm = ViewModel;
			if (vm is not null)
			{
				// The view model is captured now and its text is cleared 250 ms later on the
				// thread pool.
				_ = Task.Run(async () =>
				{
					await Task.Delay(250);
					vm.GoToText = string.Empty;
				});
			}
		}
	}

	private async void GoToText_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		bool isEnter = e.Key == Key.Return || e.Key == Key.Enter;
		IViewerViewModel vm = ViewModel;
		if (isEnter && vm is not null)
		{
			// Enter navigates to the typed record first, then disables the field and clears its
			// text.
			await vm.GoToSelectedRecord();
			SetGoToActive(false, true);
		}
	}

	private async void GoToText_GotFocus(object sender, RoutedEventArgs e)
	{
		// Selecting all 100 ms after focus arrives, rather than inside the focus event itself.
		await Task.Delay(100);
		(sender as TextBox)?.SelectAll();
	}

	private void GoToText_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (!GoToField.IsKeyboardFocusWithin)
			SetGoToActive(false, true);
	}

	private void GoToText_LostFocus(object sender, EventArgs e) =>
		SetGoToActive(false, true);

	private void GoToText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Marking the event handled stops further processing of this press, and the field is
		// enabled and focused with its text kept.
		e.Handled = true;
		SetGoToActive(true, false);
	}

	private void Border_MouseDown(object sender, MouseButtonEventArgs e) =>
		ViewModel?.MediaProblems.Clear();

	private void Scrubber_DragStarted(object sender, DragStartedEventArgs e) =>
		ViewModel?.TimelineModel.BeginScrub();

	private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e) =>
		ViewModel?.TimelineModel.EndScrub();
}
