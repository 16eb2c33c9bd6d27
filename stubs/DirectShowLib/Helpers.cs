// Stand-in for DirectShowLib (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>Categories of DirectShow devices and filters.</summary>
    public static class FilterCategory
    {
        /// <summary>CLSID_AudioRendererCategory: the audio output devices.</summary>
        public static readonly Guid AudioRendererCategory = new Guid("E0F158E1-CB04-11D0-BD4E-00A0C911CE86");
    }

    public static class DsError
    {
        /// <summary>Throws the exception of an HRESULT that reports a failure (less than 0).</summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsFindPin
    {
        /// <summary>Finds the pin of <paramref name="filter"/> named <paramref name="name"/>; null when it has none.</summary>
        public static IPin ByName(IBaseFilter filter, string name)
        {
            if (filter is null || filter.EnumPins(out var pins) < 0 || pins is null)
                return null;
            var fetched = new IPin[1];
            while (pins.Next(1, fetched, IntPtr.Zero) == 0)
            {
                var pin = fetched[0];
                if (pin.QueryPinInfo(out var info) >= 0)
                {
                    DsUtils.FreePinInfo(info);
                    if (info.name == name)
                        return pin;
                }
                Release(pin);
            }
            return null;
        }

        private static void Release(object item)
        {
            if (item is not null && Marshal.IsComObject(item))
                Marshal.ReleaseComObject(item);
        }
    }

    public static class DsUtils
    {
        /// <summary>Releases the filter reference a pin's information holds.</summary>
        public static void FreePinInfo(PinInfo info)
        {
            if (info.filter is not null && Marshal.IsComObject(info.filter))
                Marshal.ReleaseComObject(info.filter);
        }
    }

    /// <summary>
    /// A filter graph that runs on its caller's thread. The stand-in's graph holds the filters
    /// added to it but has no devices: it renders no stream, and running it moves no media.
    /// </summary>
    public class FilterGraphNoThread : IFilterGraph2, IMediaControl, IMediaSeeking
    {
        /// <summary>VFW_E_CANNOT_RENDER: no combination of filters renders the stream.</summary>
        private const int CannotRender = unchecked((int)0x80040218);
        /// <summary>VFW_E_NOT_IN_GRAPH: the filter is not in this graph.</summary>
        private const int NotInGraph = unchecked((int)0x8004025F);

        private readonly Dictionary<IBaseFilter, string> _filters = new Dictionary<IBaseFilter, string>();
        private FilterState _state = FilterState.Stopped;
        private long _position;

        public int AddFilter(IBaseFilter filter, string name)
        {
            _filters[filter] = name;
            return 0;
        }

        public int RemoveFilter(IBaseFilter filter) => _filters.Remove(filter) ? 0 : NotInGraph;

        public int EnumFilters(out IEnumFilters filters)
        {
            filters = new FilterEnumerator(new List<IBaseFilter>(_filters.Keys));
            return 0;
        }

        /// <summary>Disconnects a pin: the graph connects no pins, so none is connected.</summary>
        public int Disconnect(IPin pin) => 1;

        public int RenderEx(IPin pinOut, AMRenderExFlags flags, IntPtr context) => CannotRender;

        public int Run()
        {
            _state = FilterState.Running;
            return 0;
        }

        public int Pause()
        {
            _state = FilterState.Paused;
            return 0;
        }

        public int Stop()
        {
            _state = FilterState.Stopped;
            return 0;
        }

        public int GetState(int msTimeout, out FilterState state)
        {
            state = _state;
            return 0;
        }

        public int GetCurrentPosition(out long position)
        {
            position = _position;
            return 0;
        }

        /// <summary>Gets the duration: the graph renders no stream, so it has none.</summary>
        public int GetDuration(out long duration)
        {
            duration = 0;
            return 0;
        }

        public int SetPosition(long position)
        {
            _position = Math.Max(0, position);
            return 0;
        }

        public int SetRate(double rate) => rate > 0 ? 0 : unchecked((int)0x80070057);
    }

    /// <summary>Enumerates a list of filters.</summary>
    internal sealed class FilterEnumerator : IEnumFilters
    {
        private readonly List<IBaseFilter> _filters;
        private int _next;

        public FilterEnumerator(List<IBaseFilter> filters)
        {
            _filters = filters;
        }

        public int Next(int count, IBaseFilter[] filters, IntPtr fetched)
        {
            var taken = 0;
            while (taken < count && _next < _filters.Count)
                filters[taken++] = _filters[_next++];
            if (fetched != IntPtr.Zero)
                Marshal.WriteInt32(fetched, taken);
            return taken == count ? 0 : 1;
        }
    }
}
