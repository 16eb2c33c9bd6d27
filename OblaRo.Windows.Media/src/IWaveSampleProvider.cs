/*
 * Declares a sample provider that also reports its read position, its total and current time, and
 * an adjustable media offset.
 */
namespace OblaRo.Windows.Media {

    using System;
    using System.Runtime.CompilerServices;
    using NAudio.Wave;

    public interface IWaveSampleProvider : ISampleProvider {

        #region Properties

        long Position { get; }

        TimeSpan TotalTime { get; }

        TimeSpan CurrentTime { get; set; }
        TimeSpan MediaOffset { get; set; }

        #endregion

    }

}
