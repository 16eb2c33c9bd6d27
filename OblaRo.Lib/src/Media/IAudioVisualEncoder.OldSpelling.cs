using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Threading;

namespace OblaRo.Media {
    /// <summary>
    /// Defines a common interface for audio visual encoders.
    /// </summary>
    /// <remarks>
    /// See AviEncoder.docx, for details of the FFmpeg commands to execute.
    /// </remarks>
    public interface IAudioVisualEncoder {
        /// <summary>
        /// Combines all video and audio streams into a single video file.
        /// </summary>
        /// <param name="overlays">
        /// Array of image and video overlays. Specify null to not overlay any.
        /// </param>
        /// <param name="outputFilePath">Path to output AVI file.</param>
        /// <param name="param">Encoding parameters.</param>
        /// <param name="status">
        /// Interface for receiving encoding progress status notification. Specify null to receive no status.
        /// </param>
        Task Overlay(AudioVisualOverlay[] overlays, string outputFilePath, AudioVisualEncodingParameters param, IExecutionStatus status);

        /// <summary>
        /// Generates one or more AVI video streams, one per folder specified.
        /// </summary>
        /// <param name="imageSearchPathPattern">Array of non-relative path to directories containing one or more numbered TIFF images.</param>
        /// <param name="outputFilePath">Path to output AVI file.</param>
        /// <param name="param">Encoding parameters.</param>
        /// <param name="status">
        /// Interface for receiving encoding progress status notification. Specify null to receive no status.
        /// </param>
        Task Encode(string imageSearchPathPattern, string outputFilePath, AudioVisualEncodingParameters param, IExecutionStatus status);

        /// <summary>
        /// Convert a media file or a time range of a media file to a new output file of different non-image encoding.
        /// </summary>
        /// <param name="inputFile">
        /// Path to a media file of any audio visual encoding that can be read by any standard decoder.
        /// </param>
        /// <param name="range">
        /// Optional time range indicating which portion of the file to encode. If specified as null, the entire
        /// file will be converted.
        /// </param>
        /// <param name="outputFile">Path to output file to encode.</param>
        /// <param name="param">Encoding parameters.</param>
        /// <param name="status">
        /// Interface for receiving encoding progress status notification. Specify null to receive no status.
        /// </param>
        Task Convert(string inputFile, TimeRange? range, string outputFile, AudioVisualEncodingParameters param, IExecutionStatus status);

        /// <summary>
        /// Combines multiple media files of the same encoding into a single buffer stored in a new output file of that format.
        /// </summary>
        /// <param name="inputFilePaths">
        /// Paths to each media file of any audio visual encoding that can be read by any standard decoder.
        /// </param>
        /// <param name="outputFilePath">Path to output file to encode.</param>
        /// <param name="status">
        /// Interface for receiving encoding progress status notification. Specify null to receive no status.
        /// </param>
        Task Concatenate(IReadOnlyArray<string> inputFilePaths, string outputFilePath, IExecutionStatus status);
    }
}
