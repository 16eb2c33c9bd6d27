/*
 * Keeps display and adapter lists in mutable observable lists that subclasses fill, exposes them
 * to callers as read-only lists, and loads installed font families lazily.
 */
namespace OblaRo.Services;

using System;
using System.Linq;
using Collections;
using Devices;

public abstract class WindowsSystemInfoBase : SystemInfo
{
	protected ObservableList<IWindowsDisplay> DisplaysInternal { get; } = [];
	protected ObservableList<IDisplayAdapter> DisplayAdaptersInternal { get; } = [];

	public WindowsSystemInfoBase(string hardwareFingerprint, Lazy<IOblaRoContext> oblaRoContext) : base(hardwareFingerprint, oblaRoContext)
	{
	}

	/// <summary>
	/// Callers get the same list object subclasses add to through DisplaysInternal, so later
	/// changes reach them.
	/// </summary>
	public override IReadOnlyObservableList<IDisplay> Displays => DisplaysInternal;
	public override IReadOnlyObservableList<IDisplayAdapter> DisplayAdapters => DisplayAdaptersInternal;

	/// <summary>
	/// The installed font families, read from WPF's system font list on first use.
	/// </summary>
	private readonly Lazy<ObservableList<string>> _fontFamilies =
		new(() => new ObservableList<string>(System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source)));

	/// <summary>
	/// The first read builds the list; later reads return that instance, so fonts installed
	/// afterwards are not seen.
	/// </summary>
	public override IReadOnlyObservableList<string> FontFamilies => _fontFamilies.Value;
}
