/*
 * Holds the data shared by designation transcript elements: attached objections, the scene, the
 * designation and its highlighter.
 */
using System.Collections.Generic;
using OblaRo.Models;

namespace OblaRo.Reporting
{
    public class DesignationElementBase : TranscriptTextElement
    {
        /// <summary>
        /// The list is created empty and has no setter, so callers add objections to it instead of
        /// replacing it.
        /// </summary>
        public List<ObjectionElement> Objections { get; } = new List<ObjectionElement>();

        public ISceneRecord Scene { get; set; }

        public Designation Designation { get; set; }
        public Highlighter Highlighter{ get; set; }
    }
}
