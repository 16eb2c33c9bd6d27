/*
 * Helpers for the WPF canvas layer: they convert sizes between screen and visual coordinates, find
 * the visuals that show canvas drawings, and draw debug overlays. The visual lookups climb the
 * visual tree, jump from an annotation to the visual of its owner, and fall back to searching
 * downward. Both debug overlays fill the given bounds with a random translucent colour and then
 * stack text labels in the bottom-right corner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Humanizer;
using OblaRo.Controls;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = OblaRo.Spatial.Size;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using OblaRo.Windows.Controls;

namespace OblaRo.Extensions;

public static class PresentationExtensions
{
    public static CanvasContainerVisual? GetCanvasVisual ( this ICanvasList c )
        => ( c?.Renderer as IWpfCanvasRenderer )?.Visual;

    /// <summary>
    /// Both corners of the size are mapped and the mapped origin is subtracted, so the visual's
    /// offset on screen cancels out and only scaling remains. For example, at 150% display scaling
    /// a 150×150 screen size becomes 100×100 when no other transform applies.
    /// </summary>
    public static Size FromScreenSize ( this Size size, Visual relativeTo )
    {
        var p = relativeTo.PointFromScreen ( new System.Windows.Point ( 0, 0 ) );
        var v = relativeTo.PointFromScreen ( new System.Windows.Point ( size.Width, size.Height ) ) - p;
        return new Size ( (float) v.X, (float) v.Y );
    }


    public static Size ToScreenSize ( this Size size, Visual relativeTo )
    {
        var p = relativeTo.PointToScreen ( new System.Windows.Point ( 0, 0 ) );
        var v = relativeTo.PointToScreen ( new System.Windows.Point ( size.Width, size.Height ) ) - p;
        return new Size ( (float) v.X, (float) v.Y );
    }

    //This method exists in order to provide some central place for the transforms that push
    //input events down into the canvas hierarchy so that they don't have to be duplicated in each control
    public static WpfMouseAction ToMouseAction ( this MouseEventArgs e, IInputElement? el, ITransform? positionTransform = null )
    {
        return WpfMouseAction.Create ( e, el, positionTransform );
    }

    public static ItemVisual<CanvasDrawing>? FindFirstChild ( this CanvasVisual v, CanvasDrawing item, bool useEquivalency = false )
    {
        return v.FindFirstChild<ItemVisual<CanvasDrawing>> ( item, useEquivalency );
    }

    public static TVisual? FindFirstChild<TVisual> ( this CanvasVisual v, CanvasDrawing item, bool useEquivalency = false ) where TVisual : ItemVisual<CanvasDrawing>
    {
        // With useEquivalency the match is made through IsEquivalent; without it, only the same
        // drawing instance matches.
        return v.Children.OfType<TVisual> ().FirstOrDefault ( c => useEquivalency ? c.Item.IsEquivalent ( item ) : ReferenceEquals ( c.Item, item ) );
    }

    public static CanvasDrawingVisual? FindAnnotatedVisual ( this CanvasDrawingVisual p )
    {
        // Canvas, MediaPane and OverlayContainer visuals never count as annotation targets, even
        // if an ancestor would match.
        if ( p.Item is Canvas or MediaPane or OverlayContainer ) return null;
        return p.FindVisual ( i => i.Item.IsInteractive && ( i.Item.CanUserZoom || ( i.Item as AnnotatedDrawing )?.CanHaveChildAnnotations == true ) );
    }

    public static CanvasDrawingVisual? FindPaneVisual ( this CanvasDrawingVisual p )
    {
        return p.FindVisual ( i => i.Item is MediaPane );
    }

    public static CanvasDrawingVisual? FindVisual ( this CanvasDrawingVisual p, Func<CanvasDrawingVisual, bool> predicate )
    {
        CanvasDrawingVisual? focusElement = p;

        while ( focusElement is not null )
        {
            if ( predicate ( focusElement ) ) return focusElement;

            // An annotation visual is not nested under its owner, so the search jumps to the
            // owner's visual, found under the nearest Canvas ancestor of the starting visual.
            if ( focusElement.Item is AnnotationDrawing annotation )
            {
                focusElement = p.FindAncestors<CanvasDrawingVisual> ( a => a.Item is Canvas )
                                .FirstOrDefault ()?
                                .FindDescendants<CanvasDrawingVisual> ( a => ReferenceEquals ( a.Item, annotation.Owner ) )
                                .FirstOrDefault ();
            }
            else
            {
                focusElement = focusElement.Parent as CanvasDrawingVisual;
            }
        }

        // When nothing from the start up to the root matches, the first matching descendant of the
        // start is returned instead.
        return p.FindDescendants<CanvasDrawingVisual> ( predicate ).FirstOrDefault ();
    }

    public static void DrawDebugOverlay ( this DrawingContext context, Visual visual, string? message = null )
    {
        var size = visual is FrameworkElement e ? new System.Windows.Size ( e.ActualWidth, e.ActualHeight ) : new System.Windows.Size ( 100, 100 );
        // Bounds are taken in this order: the item of an ItemViewControl, the source drawing of an
        // OwnedDrawingVisual, the item of an ItemVisual, and finally the element's own size. A
        // visual that is not a FrameworkElement falls back to 100×100.
        var b = visual is ItemViewControl<CanvasDrawing> v ? v.Item.Bounds.ToRect () : ( visual as OwnedDrawingVisual )?.SourceDrawing?.Bounds ?? ( visual as ItemVisual<CanvasDrawing> )?.Item?.Bounds.ToRect () ?? new Rect ( 0, 0, size.Width, size.Height );

        var co = Drawing.Color.Random ( 64, 64 );
        context.DrawRectangle ( new SolidColorBrush ( Color.FromArgb ( co.A, co.R, co.G, co.B ) ), new Pen ( Brushes.White, 1 ), b );

        try
        {
            // 16 screen pixels are converted into the visual's own units, so the label looks the
            // same size at any zoom.
            var fontSize = FromScreenSize ( new Size ( 16 ), visual ).Height;
            var dpi = visual.GetPixelsPerDip ();
            var texts = new List<FormattedText> ();

            if ( visual is ItemVisual item )
            {
                AddBoundedText ( $"0x{item.Item.GetHashCode ():X8}", fontSize, dpi, texts );
            }
            else
            {
                AddBoundedText ( $"0x{visual.GetHashCode ():X8}", fontSize, dpi, texts );
            }
            AddBoundedText ( DateTime.Now.ToString ( "H:mm:ss:fff" ), fontSize, dpi, texts );

            if ( message is not null ) AddBoundedText ( message, fontSize, dpi, texts );

            context.DrawBoundedText ( b, texts );
        }
        catch ( InvalidOperationException ) { }
    }

    public static void DrawDebugOverlay ( this DrawingContext context, Extent bounds, params string[] messages )
    {
        var rect = bounds.ToRect ();

        var co = Drawing.Color.Random ( 32, 32 );
        context.DrawRectangle ( new SolidColorBrush ( Color.FromArgb ( co.A, co.R, co.G, co.B ) ), new Pen ( Brushes.White, 1 ), rect );

        var texts = new List<FormattedText> ();

        foreach ( var message in messages )
        {
            // Bounds given as an Extent have no visual to scale against, so a fixed size of 12 at
            // 1.0 pixels per dip is used.
            AddBoundedText ( message, 12, 1.0, texts );
        }

        context.DrawBoundedText ( rect, texts );
    }


    private static void AddBoundedText ( string text, double size, double dpi, List<FormattedText> texts )
    {
        var format = new TextStyle
        {
            PredominantColor = Graphics.Colors.White,
            Format = { FontFamily = "Source Sans Pro", FontSize = (float) size }
        }.Format;

        var formattedText = format.FormatText ( text, dpi );

        // Inserting at the front reverses the order, so the text added last is stacked first and
        // is the first to claim the available height.
        texts.Insert ( 0, formattedText );
    }

    private static void DrawBoundedText ( this DrawingContext context, Rect bounds, List<FormattedText> texts )
    {
        var textsToDraw = new List<FormattedText> ();
        var textWidth = 0.0;
        var textHeight = 0.0;

        foreach ( var text in texts )
        {
            // A text that is too wide is skipped, but the texts after it are still tried; the
            // first text that would overflow the height stops the loop.
            if ( text.Width > bounds.Width ) continue;

            if ( textHeight + text.Height > bounds.Height ) break;
            textHeight += text.Height;
            textWidth = Math.Max ( textWidth, text.Width );
            textsToDraw.Add ( text );
        }

        // The block sits 2 units in from the bottom-right corner. With bounds (0,0,200,100) and
        // texts 50 and 80 wide and 20 high each, the block is 80×40 at (118,58).
        var textBounds = new Rect ( bounds.Right - textWidth - 2, bounds.Bottom - textHeight - 2, textWidth, textHeight );
        context.DrawRectangle ( new SolidColorBrush ( Color.FromArgb ( 128, 0, 0, 0 ) ), null, textBounds );

        var left = textBounds.Left;
        var top = textBounds.Top;

        foreach ( var drawing in textsToDraw )
        {
            // Each line is right-aligned within the widest text's width.
            context.DrawText ( drawing, new Point ( left + textWidth - drawing.Width, top ) );
            top += drawing.Height;
        }
    }

    public static bool HasComplexBrush ( this CanvasDrawing i )
    {
        // A null drawing yields false.
        return i?.GetFill () is PatternBrush || i?.GetStroke ()?.Brush is PatternBrush;
    }

    public static bool HasFailedMedia ( this CanvasDrawing i )
    {
        // MediaDrawing reports its own status; any other drawing counts as failed only when its
        // Media exists and all of its statuses have failed.
        return i is MediaDrawing m ? m.HasFailedMedia : i?.Media?.Status.IsAllFailed () == true;
    }
}
