// Stand-in for WPFMediaKit (not served by the package registry).
using System;
using System.Diagnostics;
using System.IO;

namespace WPFMediaKit
{
    public class WPFMediaKitException : Exception
    {
        public WPFMediaKitException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Creates COM objects.</summary>
    public static class ComUtil
    {
        /// <summary>
        /// Creates the COM object of class <paramref name="clsid"/> from the DLL at
        /// <paramref name="dllPath"/>. The stand-in's DirectShow interfaces are not COM
        /// interfaces, so it can create no filter from a DLL.
        /// </summary>
        /// <exception cref="FileNotFoundException">There is no DLL at the path.</exception>
        /// <exception cref="WPFMediaKitException">The DLL's filters cannot be used here.</exception>
        public static T CreateFromDll<T>(string dllPath, Guid clsid)
            where T : class
        {
            if (!File.Exists(dllPath))
                throw new FileNotFoundException("The DirectShow filter's DLL was not found.", dllPath);
            throw new WPFMediaKitException($"The DirectShow filter {clsid:B} of '{dllPath}' cannot be loaded: this build has no DirectShow.");
        }
    }

    /// <summary>A log of one class's messages.</summary>
    public interface ILog
    {
        void Error(Exception exception, string format, params object[] args);
    }

    public static class LogManager
    {
        public static ILog GetLogger(Type type) => new TraceLog(type.FullName);

        /// <summary>Writes messages to the trace listeners.</summary>
        private sealed class TraceLog : ILog
        {
            private readonly string _name;

            public TraceLog(string name)
            {
                _name = name;
            }

            public void Error(Exception exception, string format, params object[] args) =>
                Trace.TraceError("{0}: {1}{2}{3}", _name, string.Format(format, args), Environment.NewLine, exception);
        }
    }
}

namespace WPFMediaKit.WPFMediaKit.Interfaces
{
    /// <summary>Hardware decoders of the LAV video decoder.</summary>
    public enum LAVHWAccel
    {
        LAVHWAccel_None = 0,
        LAVHWAccel_CUDA = 1,
        LAVHWAccel_QuickSync = 2,
        LAVHWAccel_DXVA2_CopyBack = 3,
        LAVHWAccel_DXVA2_Native = 4,
    }

    /// <summary>Settings of the LAV video decoder filter.</summary>
    public interface ILAVVideoSettings
    {
        /// <summary>Makes the settings apply to this decoder only, not to the stored configuration.</summary>
        int SetRuntimeConfig(bool runtimeConfig);

        int SetHWAccel(LAVHWAccel hwAccel);

        /// <summary>Returns non-zero when the hardware decoder is supported.</summary>
        int CheckHWAccelSupport(LAVHWAccel hwAccel);
    }
}
