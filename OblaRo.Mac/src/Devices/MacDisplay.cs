/*
 * Wraps each Windows Forms Screen as a display device, copying its bounds, working area, primary
 * flag and device name into observable properties. AllDisplays builds one instance per screen on
 * first access, numbers them from 1, names each with a localized default, and then caches the
 * array in a static field until Invalidate clears it. Equivalence is judged by the wrapped Screen
 * object rather than by the copied values. CopyTo extends the base copy with the device-specific
 * fields when the target is also a MacDisplay.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Properties;
using OblaRo.Spatial;

namespace OblaRo.Devices;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IMacDisplay), typeof(IDisplay))]
public class MacDisplay : Display, IMacDisplay
{
    private static IReadOnlyArray<IMacDisplay>? _displays;

    private ExtentI _workingArea;
    private uint    _displayNumber;
    private string  _deviceName;
    private string  _adapterName;
    private Screen _screen;

    private MacDisplay(Screen screen)
    {
        _deviceName  = string.Empty;
        _adapterName = string.Empty;

        // Screen rectangles give edges, so width and height are right minus left and bottom minus
        // top; for example, a screen spanning 1920 to 3840 horizontally gets a width of 1920.
        PixelBounds = new ExtentI(screen.Bounds.Left, screen.Bounds.Top,
                                  screen.Bounds.Right - screen.Bounds.Left, screen.Bounds.Bottom - screen.Bounds.Top);
        WorkingArea = new ExtentI(screen.WorkingArea.Left, screen.WorkingArea.Top,
                                  screen.WorkingArea.Right - screen.WorkingArea.Left,
                                  screen.WorkingArea.Bottom - screen.WorkingArea.Top);
        IsPrimary   = screen.Primary;
        DeviceName  = screen.DeviceName ?? string.Empty;

        _screen = screen;
        // The DPI scale is fixed at 1 on both axes; no per-screen DPI is read here.
        DpiScale = new Vector(1f, 1f);
    }

    public override string ToString() => this.ToDiagnostic($"Name={DisplayName}",
                                                           $"Number={DisplayNumber}",
                                                           $"Bounds={PixelBounds}",
                                                           $"DpiScale={DpiScale.SmallestDimension:P0}",
                                                           $"Adapter={AdapterName}");

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        var otherScreen = (other as MacDisplay)?._screen;
        // Compares the wrapped Screen objects with ==. A non-MacDisplay argument or a null screen
        // gives false, and the tolerance argument plays no part.
        return otherScreen != null && otherScreen == _screen;
    }

    public override void CopyTo(Display destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // Only a MacDisplay destination receives the device-specific fields; other Display types
        // get just the base copy.
        if (destination is MacDisplay d)
        {
            d.DeviceName = DeviceName;
            d.AdapterName = AdapterName;
            d.DisplayNumber = DisplayNumber;
            d.WorkingArea = WorkingArea;
        }
    }

    public override string DefaultName
    {
        get
        {
            // The localized format receives the display number, and a primary screen also gets the
            // primary label appended in parentheses.
            string name = Resources.Device_Display.Format(DisplayNumber);
            if (IsPrimary)
            {
                name += " (" + Resources.Device_Display_Primary + ")";
            }

            return name;
        }
    }

    public static void Invalidate() => _displays = null;

    /// <summary>
    /// The clone wraps the same Screen, so it is equivalent to this display, but its DisplayNumber
    /// is left at 0.
    /// </summary>
    public override Display CloneEmpty() => new MacDisplay(_screen);

    public static IReadOnlyArray<IMacDisplay> AllDisplays
    {
        get
        {
            // Returning the cached array keeps the same instances and numbering across reads.
            if (_displays != null)
            {
                return _displays;
            }

            List<IMacDisplay> displays = new();

            // Numbers start at 1 and follow the order in which Screen.AllScreens lists the
            // screens.
            uint number = 1;
            foreach (Screen screen in Screen.AllScreens)
            {
                var display = new MacDisplay(screen) { DisplayNumber = number++ };
                // Name is assigned after DisplayNumber so that DefaultName already includes the
                // number.
                display.Name = display.DefaultName;
                displays.Add(display);
            }

            var results = new ReadOnlyArray<IMacDisplay>(displays, true);
            _displays = results;
            return results;
        }
    }

    public string DeviceName
    {
        get => _deviceName;
        set => Notifier.SetProperty(ref _deviceName, value);
    }

    public string AdapterName
    {
        get => _adapterName;
        set => Notifier.SetProperty(ref _adapterName, value);
    }

    public uint DisplayNumber
    {
        get => _displayNumber;
        set
        {
            // Stops when SetProperty returns false; otherwise the base change hook and a property
            // notification follow.
            if (!Notifier.SetProperty(ref _displayNumber, value, out var previous, raiseIfEqual: true))
            {
                return;
            }

            OnChanged();
            OnPropertyChanged();
        }
    }

    public ExtentI WorkingArea
    {
        get => _workingArea;
        set
        {
            // Uses the same pattern as DisplayNumber: return on false, otherwise run OnChanged and
            // then OnPropertyChanged.
            if (!Notifier.SetProperty(ref _workingArea, value, out var previous, raiseIfEqual: true))
            {
                return;
            }

            OnChanged();
            OnPropertyChanged();
        }
    }
}
