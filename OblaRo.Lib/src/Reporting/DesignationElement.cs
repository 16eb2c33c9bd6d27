/*
 * A transcript text element that also carries the scene, designation and highlighter for its
 * lines.
 */
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class DesignationElement : TranscriptTextElement
    {
        public ISceneRecord Scene { get; set; }
        public Designation Designation { get; set; }
        public Highlighter Highlighter { get; set; }
    }
}
