/*
 * Holds the mutable observable lists that the Windows system-info service fills and exposes them
 * through SystemInfo's read-only, platform-neutral properties, identifying the platform as Windows
 * to the base.
 */
using System;

using OblaRo;
using OblaRo.Devices;
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Windows.Services
{
    public abstract class WindowsSystemInfoBase : SystemInfo
    {
        /// <summary>
        /// Each list is created once with the instance and never replaced; refreshes change their
        /// contents through Clear and SetItems, so subscribers to the exposed lists keep seeing
        /// updates.
        /// </summary>
        protected   ObservableList<OblaRo.Windows.Devices.IWindowsAudioOutput>   AudioOutputsInternal     { get; }    = new ObservableList<OblaRo.Windows.Devices.IWindowsAudioOutput>();
        protected   ObservableList<OblaRo.Windows.Devices.IWindowsDisplay>       DisplaysInternal         { get; }    = new ObservableList<OblaRo.Windows.Devices.IWindowsDisplay>();
        protected   ObservableList<IDisplayAdapter>                             DisplayAdaptersInternal  { get; }    = new ObservableList<IDisplayAdapter>();
        protected   ObservableList<OblaRo.Windows.Devices.IWindowsPrinter>       PrintersInternal         { get; }    = new ObservableList<OblaRo.Windows.Devices.IWindowsPrinter>();
        protected   ObservableList<string>                                      FontFamiliesInternal     { get; }    = new ObservableList<string>();

        /// <summary>
        /// Each override returns the same instance as its Internal list, typed by the general
        /// device interface, so writes by the derived class appear here without copying.
        /// </summary>
        public override IReadOnlyObservableList<IAudioOutput>                   AudioOutputs                            => this.AudioOutputsInternal;
        public override IReadOnlyObservableList<IDisplay>                       Displays                                => this.DisplaysInternal;

        public override IReadOnlyObservableList<IDisplayAdapter>                DisplayAdapters                         => this.DisplayAdaptersInternal;
        public override IReadOnlyObservableList<IPrinter>                       Printers                                => this.PrintersInternal;

        public override IReadOnlyObservableList<string>                         FontFamilies                            => this.FontFamiliesInternal;


        /// <summary>
        /// Passes OblaRo.Platform.Windows together with the lazily resolved context to SystemInfo.
        /// </summary>
        public WindowsSystemInfoBase(

            Lazy<IOblaRoContext>                             oblaRoContext)
            : base(OblaRo.Platform.Windows, oblaRoContext)
        {
        }
    }
}
