/*
 * One source for audiovisual services: callers get players bound to a given dispatcher, encoders
 * and waveform providers, open files by path, or create new media from parameters.
 */
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IAudiovisualProvider
{
    IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher);
    IAudiovisualEncoder GetAudiovisualEncoder();

    IWaveformProvider GetWaveformProvider();

    IAudiovisualFile GetAudiovisualFile(string path);
    IAudiovisualMedia CreateAudiovisual(IAudiovisualParameters parameters);
}
