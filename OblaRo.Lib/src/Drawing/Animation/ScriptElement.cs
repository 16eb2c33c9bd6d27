/*
 * A reference-counted timeline entry that holds a begin time, an optional drawing and the canvas
 * context. It also has a subclass that only forwards its constructors.
 */
using OblaRo.Threading;
using System;
using OblaRo.Services;

namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Defines an abstract class for building script timeline elements.
    /// </summary>
    public class TimelineElement : ScriptElement
    {
        public TimelineElement(TimeSpan begin, ICanvasContext canvasContext) 
            : base(begin, canvasContext) { }
        public TimelineElement(TimeSpan begin, CanvasDrawing content, ICanvasContext canvasContext)
            : base(begin, content, canvasContext) { }
    }
    /// <summary>
    /// Defines an abstract class for building script timeline elements.
    /// </summary>
    public class ScriptElement : ReferenceCounterAsync
    {
        /// <summary>
        /// Elements made this way start with no Content; subclasses such as MediaElement fill it in
        /// later.
        /// </summary>
        public ScriptElement(TimeSpan begin, ICanvasContext canvasContext)
            : this(begin, null, canvasContext) { }
        public ScriptElement(TimeSpan begin, CanvasDrawing content, ICanvasContext canvasContext)
        {
            CanvasContext = canvasContext;
            Content = content;
            Begin = begin;
        }
        protected ICanvasContext CanvasContext { get; }
        /// <summary>
        /// Layers order elements by this value and pick the last one whose Begin is at or before
        /// the position.
        /// </summary>
        public TimeSpan Begin { get; }
        public CanvasDrawing Content { get; protected set; }
    }
}
