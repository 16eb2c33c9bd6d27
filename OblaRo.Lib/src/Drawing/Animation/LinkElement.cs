/*
 * Timeline elements that show media as a container of panes, one pane per drawing. A link-backed
 * variant takes its display flags from the link's attributes and loads nothing when the link has
 * no attachment. An empty variant has neither a record nor content. The loading itself runs in
 * MediaElement when the first reference is added.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Represents a reference to a single OblaRo link.
    /// </summary>
    public class LinkElement : LinkedMediaElement
    {
        /// <summary>
        /// Each flag falls back to false when the link has no Attributes.
        /// </summary>
        public LinkElement(TimeSpan begin, Link link, ICanvasContext canvasContext)
            : base(begin, link, link.Attributes?.HideText ?? false, link.Attributes?.HideVideo ?? false, link.Attributes?.IsSplitScreen ?? false, canvasContext) { }
        protected override async Task OnFirstReferenceAdded(IExecutionStatus status)
        {
            // Do not load anything if the link was severed.
            if (!Unlink)
            {
                await base.OnFirstReferenceAdded(status);
            }
        }
        /// <summary>
        /// Also true when Record is not a Link at all, because the as-cast then yields null.
        /// </summary>
        public bool Unlink => (Record as Link)?.Attachment == null;
    }
    public class ClearLinkedMediaElement : LinkedMediaElement
    {
        /// <summary>
        /// The cast to MediaContainer selects the container overload, so Record stays null, no
        /// media is ever fetched and Content starts out null.
        /// </summary>
        public ClearLinkedMediaElement(TimeSpan begin, bool hideText, ICanvasContext canvasContext)
            : base(begin, (MediaContainer)null, hideText, false, false, canvasContext) { }
    }
    /// <summary>
    /// Represents a collection of media.
    /// </summary>
    public class LinkedMediaElement : MediaElement
    {
        public LinkedMediaElement(TimeSpan begin, IMediaRecord record, bool hideText, bool hideVideo, bool splitScreen, ICanvasContext canvasContext)
            : base(begin, record, hideText, hideVideo, canvasContext)
        {
            SplitScreen = splitScreen;
        }
        public LinkedMediaElement(TimeSpan begin, MediaContainer panes, bool hideText, bool hideVideo, bool splitScreen, ICanvasContext canvasContext)
            : base(begin, panes, hideText, hideVideo, canvasContext)
        {
            SplitScreen = splitScreen;
        }
        protected override CanvasDrawing CreateContent(IReadOnlyArray<MediaDrawing> drawings)
        {
            MediaContainer container = new MediaContainer(CanvasContext);
            // Each drawing gets its own MediaPane, so three drawings give a container with three
            // panes.
            container.Panes.SetItems(drawings.SelectToReadOnly(d => new MediaPane() { Children = { d } }));
            return container;
        }
        public new MediaContainer Content { get => (MediaContainer)base.Content; protected set => base.Content = value; }
        public bool SplitScreen { get; }
    }
}
