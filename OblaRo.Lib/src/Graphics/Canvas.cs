/*
 * Turns media record sets into drawings shown on a canvas. Canvas.ShowMedia passes records to
 * CreateMediaContainer, which calls CreateDrawings to filter each set, build a media drawing, wrap
 * it in a pane and load annotations where the record carries them. CreateMediaDrawing chooses an
 * image or audiovisual descriptor by record type and paints it with a media brush. The private id
 * helpers rewrite DTO ids and owner references through a shared old-to-new map.
 */
using OblaRo.Drawing;
using OblaRo.Dto;
using OblaRo.Graphics.Layout;
using OblaRo.Media;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using OblaRo.Services;

namespace OblaRo.Graphics
{
    using OblaRo.Spatial;

    public sealed class Canvas : CanvasBase, ICanvas
    {
        public Canvas( ICanvasContext canvasContext )
             : base( canvasContext )
        {
            Layout = new CanvasLayout( canvasContext );
        }

        /// <summary>
        /// Returns a new canvas object.
        /// </summary>
        public override CanvasBase CloneEmpty()
        {
            // The copy shares this canvas's context but, going through the public constructor,
            // gets a fresh layout and no children.
            return new Canvas( CanvasContext );
        }

       

        /// <summary>
        /// Displays a collection of media records.
        /// </summary>
        /// <param name="records">The media records to display.</param>
        public void ShowMedia( IReadOnlyList<MediaRecordSet> records, Boolean reuseActivePaneIfPossible = false )
        {
            // Sets that the filters drop add no child, so an empty or fully filtered list still
            // gives an empty container.
            var mediaContainer = CanvasContext.CreateMediaContainer( records );

            SetChildren( new IDrawing[] { mediaContainer } );
        }

        /// <summary>
        /// Displays a script record.
        /// </summary>
        /// <param name="record">The script media record to display.</param>
        public void ShowScript( IScriptRecord record )
        {
        }

        ICanvasContext ICanvas.CanvasContext => CanvasContext;
    }

    public class CanvasBase : Drawing<CanvasBase>
    {
        /// <summary>
        /// Set only by the protected constructor; the public parameterless one leaves it null, so
        /// CanvasContext is null for such instances.
        /// </summary>
        private readonly ICanvasContext _canvasContext;

        #region Constructors

        public CanvasBase()
        {
            // To use the default constructor we need to apply a new canvas context object.
        }

        protected CanvasBase( ICanvasContext canvasContext )
        {
            _canvasContext = canvasContext;
        }

        public override ICanvasContext CanvasContext => _canvasContext;

        #endregion Constructors
    }

    public static class CanvasContextExtensions
    {
        public static IMediaContainer CreateMediaContainer( this ICanvasContext ctx, IReadOnlyList<MediaRecordSet> records )
        {
            var mediaContainer = new MediaContainer();

            var drawings = ctx.CreateDrawings( records );

            mediaContainer.SetChildren( drawings );

            return mediaContainer;
        }

        /// <summary>
        /// Yields one pane per usable set, in input order. Example: with three sets where the first
        /// refers to a Link with Unlink true and the second holds a record no CreateMediaDrawing
        /// arm matches, only the third gives a pane.
        /// </summary>
        public static List<IDrawing> CreateDrawings( this ICanvasContext ctx, IReadOnlyList<MediaRecordSet> records )
        {
            var drawings = new List<IDrawing>();

            foreach ( var set in records )
            {
                // Skip unlinked links and records without media.
                if ( !HasDrawingContent( set.ReferringRecord ) )
                {
                    continue;
                }

                // The MediaRecord, not the ReferringRecord just tested, decides what is drawn.
                var drawing = ctx.CreateMediaDrawing( set.MediaRecord );

                if ( drawing == null )
                {
                    continue;
                }

                // The descriptor supports rendering relative to a time range which not only requires passing
                // the media playback file (because the file may contain multiple clips/segments), but also
                // supports rendering annotations associated with the clip/segment.

                var pane = new Drawing();
                // Wrapping keeps a separate pane per media drawing, and that pane, not the media
                // drawing, is what LoadAnnotations receives.
                pane.SetChildren( new IDrawing[] { drawing } );

                if ( set.MediaRecord is IAnnotationRecord annotationRecord )
                {
                    LoadAnnotations( ctx, annotationRecord, pane );
                }

                drawings.Add( pane );
            }

            return drawings;
        }

        public static IDrawing CreateMediaDrawing( this ICanvasContext ctx, IMediaRecord record )
        {
            // Arms are tried in order: a page draws itself, a treatment draws its parent page, a
            // segment draws its whole file, a clip draws its parent segment limited to a non-null
            // Limit. Anything else, including a treatment whose parent is not a Page, gives null,
            // which callers skip.
            return record switch
            {
                Page page => CreateMediaDrawing( ctx.GetMediaDescriptor( page ) ),
                Treatment treatment when treatment.Parent is Page page => CreateMediaDrawing( ctx.GetMediaDescriptor( page ) ),
                ISegmentRecord segment => CreateMediaDrawing( ctx.GetMediaDescriptor( segment ) ),
                IClipRecord { Parent: ISegmentRecord { } segment, Limit: Limit limit } => CreateMediaDrawing( ctx.GetMediaDescriptor( segment, limit ) ),
                _ => null
            };
        }

        public static MediaDescriptor GetMediaDescriptor( this ICanvasContext ctx, Page record )
        {
            var file = ctx.MediaProvider.GetImageableFile( record );

            Aspect aspect = file.GetDimensions().Aspect;

            // Only the file's aspect is kept; the on-screen size comes from that aspect and the
            // configured media height.
            Size screenSize = aspect.ToSize( ctx.Settings.MediaHeight );

            // Render height is at least 1080: a 720-high resolution gives 1080, while 2160 stays
            // 2160.
            int mediaResolutionHeight = Math.Max( ctx.Resolution.Height, 1080 );

            Single degrees = record.Attributes?.RotationDegrees ?? 0;

            var descriptor = new MediaDescriptor(
                parameters: new ImageParameters( file, mediaResolutionHeight )
                {
                    SuppressStampsWithName = ctx.Settings.SuppressPdfAnnotations,
                },
                mediaType: record.MediaType,
                size: screenSize,
                degrees,
                pageNumber: record.GetPageNumberInFile() );

            return descriptor;
        }

        public static MediaDescriptor GetMediaDescriptor( this ICanvasContext ctx, ISegmentRecord record, Limit limit = null )
        {
            // No existing media path means null here, which CreateMediaDrawing turns into a null
            // drawing that CreateDrawings skips.
            if ( !record.TryFindExistingMediaPath( out String mediaPath ) )
            {
                return null;
            }

            var file = ctx.MediaProvider.GetAudiovisualFile( mediaPath );
            var info = ctx.MediaContext.AudiovisualProbe.GetMediaInfo( mediaPath, default(System.Threading.CancellationToken) );

            var screenSize = new Size( ctx.Settings.MediaHeight );

            // rotation, if any, is specified in the database.
            float degrees = record.Attributes is SegmentAttributes attributes ? attributes.RotationDegrees : 0f;
            // resolution information is specified in the media file and not the database
            if ( info.TryGetVideoDimensions( out Size mediaSize ) )
            {
                // When the probe reports video dimensions they replace the size built from the
                // media height setting.
                screenSize = mediaSize;
            }

            var parameters = new AudiovisualParameters( file )
            {
                PlayerDispatcher = ctx.Dispatcher,
            };

            // packaged as a clip with a defined start/stop time
            if ( limit != null )
            {
                // A clip is cued to its start/stop range and starts at its start time;
                // limit.HasPageLines decides whether the position is held inside that range.
                parameters.CueRange = new TimeRange( limit.StartTime, limit.StopTime );
                parameters.Position = limit.StartTime;
                parameters.IsPositionRestrictedToCueRange = limit.HasPageLines;
            }

            var descriptor = new MediaDescriptor(
                parameters,
                record.MediaType,
                size: screenSize,
                degrees,
                pageNumber: 1 );

            return descriptor;
        }

        private static IDrawing CreateMediaDrawing( MediaDescriptor media )
        {
            if ( media == null )
            {
                return null;
            }

            // The extent 0,0 to 1,1 covers the whole media, so the full frame is shown at
            // media.Size.
            var mediaBrush = new MediaBrush
            {
                Media = media,
                Rotation = media.Rotation,
                Viewport = new Viewport( media.Size, new Extent( 0f, 0f, 1f, 1f ) ),
            };

            var drawing = new Drawing()
            {
                Style = new Style().WithFill( mediaBrush ),
                Shape = new Geometry.Rectangle( media.Size ),
                Layout = new Layout.FitLayout( new Viewport( media.Size ) ),
            };

            return drawing;
        }

        private static void LoadAnnotations( this ICanvasContext ctx, IAnnotationRecord record, IDrawing pane )
        {
            var fileManager = ctx.FileManager;

            // Determine the path of the Treatment or TreatmentStamp file for the specified record.
            bool requireTreatmentFile = record.IsTreatmentFileRequired();

            // On failure path is String.Empty if the lookup stopped before finding one, otherwise
            // the found path; the checks below read it.
            bool success = TryGetTreatmentPath( record, out String path, out DateTime lastWriteTimeUtc, ctx );

            // Only a failed lookup for a record that requires a treatment file is examined,
            // logging whether the path is not a treatment path or the file is missing.
            if ( !success && requireTreatmentFile )
            {
                if ( !fileManager.IsMediaPath( path, MediaType.Treatment ) )
                {
                    Log.Info( "Treatment path is not valid.", LogAspect.Media_Lifecycle );
                    return;
                }

                if ( !fileManager.IsFile( path ) )
                {
                    Log.Info( "Treatment file does not exist.", LogAspect.Media_Lifecycle );
                    return;
                }
            }
        }

        /// <summary>
        /// Rewrites owner ids through map, which goes from old to new ids as ReassignIds fills it.
        /// An id in map takes the new value; one not in map is cleared to null. Child annotations
        /// are handled recursively.
        /// </summary>
        private static void UpdateOwnerIds<TDrawing>( DrawingBaseDto<TDrawing> dto, Dictionary<Int32, Int32> map )
            where TDrawing : CanvasDrawing
        {
            if ( dto == null )
            {
                return;
            }

            if ( dto.Effects != null )
            {
                foreach ( var effect in dto.Effects )
                {
                    // Effect owner ids are optional values read through TryGetValue; media effects
                    // below use OwnerId.Value after a null check.
                    if ( effect.OwnerId.TryGetValue( out Int32 id ) )
                    {
                        if ( map.TryGetValue( id, out Int32 newId ) )
                        {
                            effect.OwnerId = Dto.Dto.Create( newId );
                        }
                        else
                        {
                            effect.OwnerId = null;
                        }
                    }
                }
            }

            if ( dto is AnnotationDto annotation )
            {
                if ( annotation.MediaEffects != null )
                {
                    foreach ( var effect in annotation.MediaEffects )
                    {
                        if ( effect.OwnerId != null )
                        {
                            if ( map.TryGetValue( effect.OwnerId.Value, out Int32 newId ) )
                            {
                                effect.OwnerId = Dto.Dto.Create( newId );
                            }
                            else
                            {
                                effect.OwnerId = null;
                            }
                        }
                    }
                }

                if ( annotation.Annotations != null )
                {
                    foreach ( var child in annotation.Annotations )
                    {
                        UpdateOwnerIds( child, map );
                    }
                }
            }
        }

        /// <summary>
        /// Gives every DTO in the tree a new id and records it in map. An id already in map reuses
        /// its mapping, so repeats stay consistent. Example: with map {5→12}, id 5 becomes 12,
        /// while id 7 takes n from NextId and adds 7→n.
        /// </summary>
        private static void ReassignIds<TDrawing>( DrawingBaseDto<TDrawing> dto, Dictionary<Int32, Int32> map )
            where TDrawing : CanvasDrawing
        {
            if ( dto == null )
            {
                return;
            }

            Int32 id;
            if ( map.TryGetValue( dto.Id, out Int32 newId ) )
            {
                id = newId;
            }
            else
            {
                id = CanvasDrawing.NextId;
                map.Add( dto.Id, id );
            }

            dto.Id = id;

            if ( dto is AnnotationDto annotation )
            {
                // Source and connector always take a fresh id via Dictionary.Add, which throws if
                // their old id is already a key.
                if ( annotation.Source != null )
                {
                    id = CanvasDrawing.NextId;
                    map.Add( annotation.Source.Id, id );
                    annotation.Source.Id = id;
                }

                if ( annotation.Connector != null )
                {
                    id = CanvasDrawing.NextId;
                    map.Add( annotation.Connector.Id, id );
                    annotation.Connector.Id = id;
                }

                if ( annotation.Annotations != null )
                {
                    foreach ( var child in annotation.Annotations )
                    {
                        ReassignIds( child, map );
                    }
                }
            }
        }

        private static bool TryGetTreatmentPath(
            IAnnotationRecord record,
            out String path,
            out DateTime lastWriteTimeUtc,
            ICanvasContext canvasContext )
        {
            path = String.Empty;
            lastWriteTimeUtc = default(DateTime);

            if ( record == null || canvasContext == null )
            {
                return false;
            }

            // If the case cannot be held the method fails before touching the file system; the
            // token is disposed on every return inside the using block.
            if ( !canvasContext.Case.TryHold( out var mediaToken ) )
            {
                return false;
            }

            using ( mediaToken )
            {
                if ( !record.TryFindExistingMediaPath( out String existingPath, record.DataContext ) )
                {
                    return false;
                }

                path = existingPath;

                var fileManager = canvasContext.FileManager;

                if ( path == null || !fileManager.IsMediaPath( path, MediaType.Treatment ) )
                {
                    return false;
                }

                // True only for an existing file; only then is the last write time read, otherwise
                // it stays default.
                bool fileExists = fileManager.IsFile( path );
                if ( fileExists )
                {
                    var fileInfo = new System.IO.FileInfo( path );
                    lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                }

                return fileExists;
            }
        }

        /// <summary>
        /// A Link flagged Unlink is not drawn, any other Link or media record is, and everything
        /// else, including null, is not.
        /// </summary>
        private static Boolean HasDrawingContent( IRecord record )
        {
            return record switch
            {
                Link { Attributes.Unlink: true } => false,
                Link _ => true,
                IMediaRecord _ => true,
                _ => false,
            };
        }
    }
}
