/*
 * Exposes a Mac machine's audio outputs, displays, display adapters, printers and font families as
 * read-only observable lists, each backed by a protected mutable list that derived classes fill.
 * Public properties return those same list instances, so edits a subclass makes show through them.
 */
using System;
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.Services;

/// <summary>Base class for Mac <see cref="SystemInfo"/> implementations.</summary>
public abstract class MacSystemInfoBase : SystemInfo
{
  #region Protected Properties

  /// <summary>
  /// These are created once and have no setter, so subclasses must change their contents in place
  /// instead of swapping in new lists.
  /// </summary>
  protected ObservableList<IMacAudioOutput> AudioOutputsInternal { get; } = new();
  protected ObservableList<IMacDisplay> DisplaysInternal { get; } = new();
  protected ObservableList<IDisplayAdapter> DisplayAdaptersInternal { get; } = new();
  protected ObservableList<IMacPrinter> PrintersInternal { get; } = new();
  protected ObservableList<string> FontFamiliesInternal { get; } = new();

  #endregion

  #region Constructors

  public MacSystemInfoBase(string hardwareFingerprint, Lazy<IOblaRoContext> oblaRoContext) :
    base(hardwareFingerprint, oblaRoContext) { }

  #endregion

  #region SystemInfo Overrides

  /// <summary>
  /// Mac-specific items appear here under the general device interfaces.
  /// </summary>
  public override IReadOnlyObservableList<IAudioOutput> AudioOutputs => AudioOutputsInternal;
  public override IReadOnlyObservableList<IDisplay> Displays => DisplaysInternal;
  public override IReadOnlyObservableList<IDisplayAdapter> DisplayAdapters => DisplayAdaptersInternal;
  public override IReadOnlyObservableList<IPrinter> Printers => PrintersInternal;
  public override IReadOnlyObservableList<string> FontFamilies => FontFamiliesInternal;

  #endregion
}
