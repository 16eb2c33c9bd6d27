/*
 * Asynchronous encoding operations that write to an output path and report progress through an
 * IExecutionStatus. Audio and video each come in two forms: a source path with an optional time
 * range, or prepared layers. Further operations shift negative video timestamps, build a video
 * from images matched by a search pattern, and join files.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualEncoder
{
    Task OffsetNegativeVideoTimestamps(string path, string outputPath, IExecutionStatus status);
    /// <summary>
    /// The TimeRange is nullable, so these overloads accept a call with no range.
    /// </summary>
    Task EncodeAudio(string path, TimeRange? range, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
    Task EncodeAudio(AudiovisualLayer layer, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
    Task EncodeVideo(string path, TimeRange? range, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
    Task EncodeVideo(IReadOnlyList<AudiovisualLayer> layers, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
    Task EncodeFramesToVideo(string imageSearchPathPattern, string outputFilePath, AudiovisualEncodingParameters param, IExecutionStatus status);
    Task Concatenate(IReadOnlyList<string> inputFilePaths, string outputFilePath, IExecutionStatus status);
}
