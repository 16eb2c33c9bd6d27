/*
 * Gathers the application-wide services on top of IAppContext: paths, file manager, system info,
 * settings, messenger, case, commands, presentation and media bar. It also exposes server and
 * license status.
 */
using System;
using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Settings;
using OblaRo.Licensing;
using OblaRo.Net;
using OblaRo.Web;
using OblaRo.IO;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Services
{
    public interface IOblaRoContext : IAppContext
    {
        /// <summary>
        /// Returns an IDisposable, so callers can scope the sleep suppression with a using block.
        /// </summary>
        IDisposable SuppressSystemSleep();
        IPaths Paths { get; }
        IFileManager FileManager { get; }
        ISystemInfo SystemInfo { get; }
        IAppSettings AppSettings { get; }
        IMessenger AppMessenger { get; }
        ICaseProvider Case { get; }
        ICommandManager CommandManager { get; }
        IPresentationContext Presentation { get; }
        IMediaBarViewModel MediaBar { get; }
        ServerStatus ServerStatus { get; }
        LicenseStatus LicenseStatus { get; }
        bool IsLicensed { get; }
    }
}
