/*
 * Button whose content is an Icon that takes its template and foreground from the button's
 * IconTemplate and Foreground, and which opens its ContextMenu below itself. With no delay set, a
 * click opens the menu. When MenuHoldDelay or MenuHoverDelay is positive, a shared DispatcherTimer
 * starts on mouse down or mouse enter, and its tick opens the menu if the mouse is still held or
 * hovering. IsMenuOpen blocks a second open until the menu's Closed event resets it, and
 * IsMenuDisclosureVisible reports whether either delay is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace OblaRo.Controls;

public class IconButton : Button
{
    /// <summary>
    /// Created only once a delay property is first set above zero; a null timer or a zero Interval
    /// both mean delayed opening is off, and every mouse handler then returns early.
    /// </summary>
    DispatcherTimer _timer;
    bool _isMouseHold;
    bool _isMouseHover;

    public IconButton()
    {
        // Not focusable and not a tab stop, so the inner icon does not take keyboard focus
        // separately from the button.
        Icon = new Icon()
        {
            Margin = new Thickness(0),
            Style = new Style(typeof(Icon)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsTabStop = false,
            Focusable = false
        };

        Content = Icon;

        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath("IconTemplate"),
            Mode = BindingMode.OneWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        BindingOperations.SetBinding(Icon, TemplateProperty, binding);

        var fgBinding = new Binding
        {
            Source = this,
            Path = new PropertyPath("Foreground"),
            Mode = BindingMode.OneWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };

        BindingOperations.SetBinding(Icon, Icon.ForegroundProperty, fgBinding);
    }

    private void ShowContextMenu()
    {
        if (ContextMenu is null || IsMenuOpen)
        {
            return;
        }

        // Added with handledEventsToo set, so ContextMenu_Closed still runs when another handler
        // marks Closed as handled.
        ContextMenu.AddHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenu_Closed), true);

        ContextMenu.PlacementTarget = this;
        ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

        // Shifts the menu left by the left padding plus one: with Padding.Left of 4 the offset is
        // -5.
        ContextMenu.HorizontalOffset = -this.Padding.Left - 1;

        ContextMenu.IsOpen = true;

        IsMenuOpen = true;
    }

    /// <summary>
    /// If the mouse is neither held down nor hovering, the tick does nothing; otherwise the timer
    /// is stopped before the menu is shown, so it does not tick again.
    /// </summary>
    private void TimerTick(object sender, EventArgs e)
    {
        if (!_isMouseHold && !_isMouseHover)
        {
            return;
        }

        _timer?.Stop();

        ShowContextMenu();
    }

    protected override void OnClick()
    {
        base.OnClick();

        // Immediate opening applies only when delayed opening is off; with a delay set, a click
        // alone opens nothing.
        if (_timer is null || _timer.Interval == TimeSpan.Zero)
        {
            ShowContextMenu();
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);

        if (_timer is null || _timer.Interval == TimeSpan.Zero)
        {
            return;
        }

        _isMouseHold = true;
        _timer.Start();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);

        if (_timer is null || _timer.Interval == TimeSpan.Zero)
        {
            return;
        }

        // Releasing the button stops the timer even if the mouse is still over it, so a hover
        // countdown under way is cancelled too.
        _isMouseHold = false;
        _timer.Stop();
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);

        if (_timer is null || _timer.Interval == TimeSpan.Zero)
        {
            return;
        }

        _isMouseHover = true;
        _timer.Start();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);

        if (_timer is null || _timer.Interval == TimeSpan.Zero)
        {
            return;
        }

        // Leaving clears both flags and stops the countdown.
        _isMouseHold = false;
        _isMouseHover = false;
        _timer.Stop();
    }

    private void ContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Clearing IsMenuOpen lets ShowContextMenu open the menu again.
        IsMenuOpen = false;

        if (sender is ContextMenu menu)
        {
            menu.RemoveHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenu_Closed));
        }
    }

    /// <summary>
    /// Both delay properties feed this one timer, so its Interval is whichever delay changed last.
    /// Setting MenuHoverDelay to 500 gives a 500 ms interval; setting MenuHoldDelay to 0 afterwards
    /// sets the interval to zero, which turns delayed opening off for both.
    /// </summary>
    private void OnMenuTimeChanged(int newValue)
    {
        if (newValue > 0)
        {
            _timer ??= new DispatcherTimer();

            _timer.Tick += TimerTick;
        }
        else if (_timer != null)
        {
            _timer.Tick -= TimerTick;
        }

        if (_timer != null)
        {
            _timer.Interval = TimeSpan.FromMilliseconds(newValue);
        }
    }

    static void OnMenuHoldDelayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        IconButton button = (IconButton)d;

        button.OnMenuTimeChanged((int)e.NewValue);
        // Recomputed from both properties rather than from the new value, so the disclosure stays
        // visible while either delay remains positive.
        button.IsMenuDisclosureVisible = button.MenuHoldDelay > 0 || button.MenuHoverDelay > 0;
    }

    static void OnMenuHoverDelayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        IconButton button = (IconButton)d;

        button.OnMenuTimeChanged((int)e.NewValue);
        button.IsMenuDisclosureVisible = button.MenuHoldDelay > 0 || button.MenuHoverDelay > 0;
    }

    public static readonly DependencyProperty IconTemplateProperty =
        DependencyProperty.Register(nameof(IconTemplate), typeof(ControlTemplate), typeof(IconButton),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MenuHoldDelayProperty =
        DependencyProperty.RegisterAttached(nameof(MenuHoldDelay), typeof(int), typeof(IconButton),
            new FrameworkPropertyMetadata(0, OnMenuHoldDelayPropertyChanged));

    public static readonly DependencyProperty MenuHoverDelayProperty =
        DependencyProperty.RegisterAttached(nameof(MenuHoverDelay), typeof(int), typeof(IconButton),
            new FrameworkPropertyMetadata(0, OnMenuHoverDelayPropertyChanged));

    public static readonly DependencyProperty IsMenuDisclosureVisibleProperty =
        DependencyProperty.RegisterAttached(nameof(IsMenuDisclosureVisible), typeof(bool), typeof(IconButton),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty IsMenuOpenProperty =
        DependencyProperty.Register(nameof(IsMenuOpen), typeof(bool), typeof(IconButton),
            new UIPropertyMetadata(false));

    public ControlTemplate IconTemplate
    {
        get => (ControlTemplate)GetValue(IconTemplateProperty);
        set => SetValue(IconTemplateProperty, value);
    }

    public int MenuHoldDelay
    {
        get => (int)GetValue(MenuHoldDelayProperty);
        set => SetValue(MenuHoldDelayProperty, value);
    }

    public int MenuHoverDelay
    {
        get => (int)GetValue(MenuHoverDelayProperty);
        set => SetValue(MenuHoverDelayProperty, value);
    }

    public bool IsMenuOpen
    {
        get => (bool)GetValue(IsMenuOpenProperty);
        set => SetValue(IsMenuOpenProperty, value);
    }

    public bool IsMenuDisclosureVisible
    {
        get => (bool)GetValue(IsMenuDisclosureVisibleProperty);
        set => SetValue(IsMenuDisclosureVisibleProperty, value);
    }

    public Icon Icon { get; }
}
