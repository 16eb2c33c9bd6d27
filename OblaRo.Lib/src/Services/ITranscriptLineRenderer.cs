/*
 * Renders a time range of a designation scene to an output file at a given width, text limit and
 * resolution scale under scrolling text settings.
 */
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services
{
    public interface ITranscriptLineRenderer
    {
        Task Write(ISceneRecord designationScene, TimeRange range, string outputPath, float width,  float maxTextX, float resolutionScale, ScrollingTextSettings settings, IExecutionStatus status);
    }
}
