/*
 * A timeline element that either builds its drawing from a media record when first referenced or
 * shows a drawing handed to it. While the element itself is referenced, it holds references on
 * every media item found inside that drawing. OnFirstReferenceAdded loads the content and adds
 * those references, and OnLastReferenceRemoved releases them in reverse order.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Drawing.Animation
{
    /// <summary>
    /// Represents a video element in a canvas timeline.
    /// </summary>
    public class MediaElement : ScriptElement
    {
        public MediaElement(TimeSpan begin, IMediaRecord record, ICanvasContext canvasContext) 
            : this(begin, record, false, false, canvasContext) { }
        /// <summary>
        /// Holds the content and every MediaDrawing found in it for as long as the element is
        /// referenced.
        /// </summary>
        protected ReferenceHoldingList<CanvasDrawing> Drawings { get; } = new ReferenceHoldingList<CanvasDrawing>();
        protected IndexedList<IMedia> Media { get; } = new IndexedList<IMedia>();
        public MediaElement(TimeSpan begin, IMediaRecord record, bool hideText, bool hideVideo, ICanvasContext canvasContext) 
            : base(begin, canvasContext) 
        {
            // Content built from a record is made later by OnFirstReferenceAdded; this constructor
            // sets no Content.
            OwnsContent = true;
            Record = record;
            HideText = hideText;
            HideVideo = hideVideo;
        }
        public MediaElement(TimeSpan begin, CanvasDrawing content, bool hideText, bool hideVideo, ICanvasContext canvasContext)
            : base(begin, content, canvasContext) 
        {
            // Record stays null here, so nothing is fetched and only the media inside the given
            // content gets referenced.
            OwnsContent = false;
            HideText = hideText;
            HideVideo = hideVideo;
        }
        public override string ToString()
            => $"{{MEx{GetHashCode():X} {Record?.Barcode} @ {Begin}}}";
        protected virtual CanvasDrawing CreateContent(IReadOnlyArray<MediaDrawing> drawings)
            => drawings?.FirstOrDefault();
        protected override async Task OnFirstReferenceAdded(IExecutionStatus status)
        {
            await base.OnFirstReferenceAdded(status);
            ReferenceHoldingList<MediaDrawing> drawings = null;
            if (Content is null && Record != null)
            {
                drawings = await CanvasContext.MediaProvider.GetMediaDrawings(Record.AsReadOnlyArrayOf<IRecord>(), false, CanvasContext);
                Content = CreateContent(drawings.ReadOnly);
            }
            if (Content is CanvasDrawing content)
            {
                Drawings.Add(content);
                IReadOnlyArray<MediaDrawing> newDrawings = content.FindRelations<MediaDrawing>(RelationScope.CurrentAndDescendants);
                IReadOnlyArray<IMedia> newMedia = newDrawings.SelectToReadOnlyWhereNotNull(i => i.Media);
                // References are added to all media concurrently, and the token from status lets
                // the caller cancel them.
                await Task.WhenAll(newMedia.SelectToReadOnly(i => i.AddReference(status.CancellationToken)));
                Media.AddRange(newMedia);
                Drawings.AddRange(newDrawings);
            }
            // The provider's list is needed only to build Content; the drawings themselves stay
            // held through Drawings.
            drawings?.Clear();
        }
        protected override async Task OnLastReferenceRemoved()
        {
            IReadOnlyArray<IMedia> localMedia = Media.ReadOnly;
            // The releases run concurrently on a snapshot taken before Media is cleared.
            await Task.WhenAll(localMedia.SelectToReadOnly(i => i.RemoveReference()));
            Media.Clear();
            Drawings.Clear();
            await base.OnLastReferenceRemoved();
        }
        protected bool OwnsContent { get; }
        protected IMediaRecord Record { get; }
        public bool HideText { get; }
        public bool HideVideo { get; }
    }
}
