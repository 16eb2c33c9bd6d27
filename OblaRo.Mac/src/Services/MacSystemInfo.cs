/*
 * Supplies macOS system information as a single shared instance registered under both
 * IMacSystemInfo and ISystemInfo. The constructor hands a hardware fingerprint string to the base
 * class. Refresh runs on the main-thread dispatcher and wraps the base refresh with display
 * invalidation and make-and-model defaults. Displays are read from MacDisplay and font names from
 * Avalonia's font manager into internal observable collections, which the typed public properties
 * expose; several refresh hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Autofac;

using Avalonia.Media;

using OblaRo.Collections;
using OblaRo.Diagnostics;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Globals;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance,
  new[] {
    typeof(IMacSystemInfo), typeof(ISystemInfo)
  })]
public class MacSystemInfo : MacSystemInfoBase, IMacSystemInfo {
  // ---------------------------------------------------------------------------

  #region Constructors

  public MacSystemInfo(Lazy<IOblaRoContext> oblaRoContext)
    : base(GenerateHardwareFingerprint(), oblaRoContext) {}
  #endregion

  // ---------------------------------------------------------------------------

  #region Public Methods

  public sealed override Task Refresh(SystemInfoRefreshFlags flags) {
    // Display data is invalidated before the base refresh runs its per-flag work, and blank make
    // or model is defaulted only after it.
    return OblaRoContext.MainThreadDispatcher.InvokeAsync(() => {
      MacDisplay.Invalidate();
      base.Refresh(flags);
      RefreshMakeAndModel();
    });
  }

  public override void RefreshPlatformName() {
    PlatformName = LoadPlatformName();
  }

  public override void RefreshFileManagerName() {
    FileManagerName = "Finder";
  }

  public override void RefreshMemoryUsage() {}
  public override void RefreshGpuAccelerationStatus() {}

  public override void RefreshFontFamilies() {
    var familyNames = new List<string>();

    // The name of each system font family is collected, and SetItems then replaces the whole list
    // in one call.
    foreach(var family in FontManager.Current.SystemFonts) {
      familyNames.Add(family.Name);
    }

    FontFamiliesInternal.SetItems(familyNames.AsReadOnlyArray());
  }

  static string GenerateHardwareFingerprint() {
    var fingerprint = string.Empty;

    if(TryGetDiskSerialNumber(Environment.SystemDirectory, out var serialNumber)) {
      fingerprint = CryptoHelper.Hash_MD5(serialNumber).ToHex();
    }

    // A blank or missing serial-based hash falls back to the hash of a fixed phrase, so the
    // fingerprint is never empty.
    if(string.IsNullOrWhiteSpace(fingerprint)) {
      fingerprint = CryptoHelper.Hash_MD5("i love to eat peanut butter").ToHex();
    }

    return fingerprint;
  }

  static bool TryGetDiskSerialNumber(string path, out string serialNumber) {
    #pragma warning disable CA1416
    serialNumber = string.Empty;
    return false;
  }
  #endregion

  // ---------------------------------------------------------------------------

  #region Private Methods

  public override void RefreshDisplays() {
    // The work is queued on the main thread without awaiting it, and a fault in the task is logged
    // through HandleFaulted.
    OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => {
      IReadOnlyArray<IMacDisplay> displayList = ReadOnlyArray<IMacDisplay>.Empty;             
      var oldDisplayCount = 0;

      // If enumeration throws, displayList stays empty and the zero-display check below returns
      // early.
      try {
        oldDisplayCount = DisplaysInternal.Count;
        MacDisplay.Invalidate();
        displayList = MacDisplay.AllDisplays;
      }
      catch(Exception e) {
        Log.Warning($"Error enumerating displays: {e}", LogAspect.Displays);
      }

      // With no displays found, the existing list is left as it was instead of being emptied.
      if(displayList.Count == 0) {
        Log.Warning("Found zero displays!", LogAspect.Displays);
        return;
      }

      // With 2 displays before and 3 now, the delta is " (added 1)"; an equal count logs no delta.
      var displaysRemoved = oldDisplayCount > displayList.Count;
      var displaysAdded = oldDisplayCount < displayList.Count;

      var displayDelta = displaysRemoved
        ? $" (removed {oldDisplayCount - displayList.Count})"
        : displaysAdded
          ? $" (added {displayList.Count - oldDisplayCount})"
          : "";

      Log.Info($"Display settings changed{displayDelta}", LogAspect.Displays);

      // Clear and SetItems run inside the suspension scope, which is disposed after both calls.
      using(DisplaysInternal.BeginNotifySuspensionScope()) {
        DisplaysInternal.Clear();
        DisplaysInternal.SetItems(displayList);
      }
    }).HandleFaulted(LogAspect.SystemInfo);
  }

  public override void RefreshDisplayAdapters() {}
  public override void RefreshPrinters() {}
  public override void RefreshBrowserName() {}
  public override void RefreshAudioOutputs() {}

  protected void RefreshMakeAndModel() {
    if(string.IsNullOrWhiteSpace(Manufacturer)) {
      Manufacturer = "Unknown";
    }

    if(string.IsNullOrWhiteSpace(Model)) {
      Model = "Unknown";
    }
  }

  // PlatformName is set here as a side effect as well as returned.
  protected string LoadPlatformName() {
    PlatformName = Platform.Runtime.GetName(false);
    return PlatformName;
  }
  #endregion

  // ---------------------------------------------------------------------------

  #region Public Properties

  public new IReadOnlyObservableList<IMacDisplay> Displays
    => DisplaysInternal;

  public new IReadOnlyObservableList<IMacPrinter> Printers
    => PrintersInternal;
  #endregion
}
