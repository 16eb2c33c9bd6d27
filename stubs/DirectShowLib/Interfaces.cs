// Stand-in for DirectShowLib (not served by the package registry).
using System;

namespace DirectShowLib
{
    public enum FilterState
    {
        Stopped,
        Paused,
        Running,
    }

    public enum PinDirection
    {
        Input,
        Output,
    }

    /// <summary>Events a filter graph reports.</summary>
    public enum EventCode
    {
        /// <summary>All data has been rendered: playback reached the end.</summary>
        Complete = 0x01,
    }

    [Flags]
    public enum AMRenderExFlags
    {
        None = 0,
        /// <summary>Connects only to renderers already in the graph.</summary>
        RenderToExistingRenderers = 1,
    }

    [Flags]
    public enum VMR9MixerPrefs
    {
        None = 0,
        RenderTargetRGB = 0x00000100,
        RenderTargetMask = 0x00000F00,
    }

    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        public string name;
    }

    public struct FilterInfo
    {
        public string achName;
        public IFilterGraph pGraph;
    }

    /// <summary>A media type: its major type and subtype; null for any.</summary>
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
    }

    public interface IPin
    {
        int ConnectedTo(out IPin pin);

        int QueryPinInfo(out PinInfo info);
    }

    public interface IEnumPins
    {
        /// <summary>Fetches up to <paramref name="count"/> pins; 0 (S_OK) when all were fetched.</summary>
        int Next(int count, IPin[] pins, IntPtr fetched);
    }

    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins pins);

        int QueryFilterInfo(out FilterInfo info);
    }

    public interface IEnumFilters
    {
        /// <summary>Fetches up to <paramref name="count"/> filters; 0 (S_OK) when all were fetched.</summary>
        int Next(int count, IBaseFilter[] filters, IntPtr fetched);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter filter, string name);

        int RemoveFilter(IBaseFilter filter);

        int EnumFilters(out IEnumFilters filters);

        /// <summary>Disconnects a pin; 1 (S_FALSE) when it was not connected.</summary>
        int Disconnect(IPin pin);
    }

    public interface IGraphBuilder : IFilterGraph
    {
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int RenderEx(IPin pinOut, AMRenderExFlags flags, IntPtr context);
    }

    public interface IFileSourceFilter
    {
        int Load(string fileName, AMMediaType mediaType);
    }

    public interface IObjectWithSite
    {
        int SetSite(object site);
    }

    public interface IMediaControl
    {
        int Run();

        int Pause();

        int Stop();

        int GetState(int msTimeout, out FilterState state);
    }

    /// <summary>Positions of a graph, in 100-nanosecond units.</summary>
    public interface IMediaSeeking
    {
        int GetCurrentPosition(out long position);

        int GetDuration(out long duration);

        int SetPosition(long position);

        int SetRate(double rate);
    }

    public interface IVMRMixerControl9
    {
        int GetMixingPrefs(out VMR9MixerPrefs prefs);
    }
}
