/*
 * Serializes brushes of several kinds through one DTO. The constructor tests the source against
 * each brush kind and interface separately and fills the colour, gradient, pattern, viewport and
 * rotation groups for every one it matches. CopyTo applies the same groups to whatever destination
 * shape it receives. The "Brush" suffix passed to the base class is stripped from the recorded
 * type name and added back when CreateableDto looks up the concrete type, so Create can rebuild
 * the right subclass before CopyTo fills it.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Dto;

[XmlType("Brush")]
public class BrushDto : CreateableDto<Brush>
{
    /// <summary>
    /// With no source, the Type attribute stays unset until XML deserialization assigns it.
    /// </summary>
    public BrushDto() : base( "Brush" )
    { }


    /// <summary>
    /// A ColorBrush source records Type as "Color"; GetAssociatedType later looks for "Color" plus
    /// "Brush" first.
    /// </summary>
    public BrushDto( Brush s ) : base( s, "Brush" )
    {
        if ( s is ColorBrush colorBrush )
        {
            BaseColor = Dto.Create( colorBrush.BaseColor );
            BlendColor = Dto.Create( colorBrush.BlendColor );
            IsColorReadOnly = Dto.Create( colorBrush.IsColorReadOnly );
        }

        if ( s is LinearGradientBrush gradientBrush )
        {
            GradientBegin = Dto.Create( gradientBrush.GradientBegin );
            GradientEnd = Dto.Create( gradientBrush.GradientEnd );
            // Each gradient stop becomes a GradientStopDto in a new array.
            Stops = gradientBrush.Stops.Select( g => new GradientStopDto( g ) ).ToArray();
        }

        // Pattern parts are captured only when the collection is non-null; otherwise Parts stays
        // null.
        if ( s is PatternBrush patternBrush and {
            Parts: not null
        } )
            Parts = patternBrush.Parts.Select(
                    i => new PatternElementDto( i )
                )
                .ToArray();

        if ( s is IHasViewport hasViewport ) Viewport = new ViewportDto( hasViewport.Viewport );

        if ( s is MediaBrush mediaBrush ) RotationDegrees = Dto.Create( mediaBrush.Rotation );
    } // ctor()


    /// <summary>
    /// Pattern parts and gradient stops are appended to the destination's existing collections.
    /// Copying onto a brush that already has parts or stops adds to them instead of replacing them.
    /// </summary>
    public override void CopyTo( Brush destination, bool deepCopy = false )
    {
        if ( destination is PatternBrush ptrBrush &&
             EnumerableExtensions.TryCreateEach( Parts, out IReadOnlyArray<PatternElement>? elements ) )
            ptrBrush.Parts.AddRange( elements.ToReadOnly() );

        if ( destination is ColorBrush clrBrush )
        {
            if ( IsColorReadOnly.TryGetValue( out var isColorReadOnly) ) clrBrush.IsColorReadOnly =
                isColorReadOnly;

            if ( BlendColor.TryGetValue( out var blendColor ) ) clrBrush.BlendColor = blendColor;

            if ( BaseColor.TryGetValue( out var baseColor) ) clrBrush.BaseColor = baseColor;
        } // if ()

        if ( destination is LinearGradientBrush gradBrush )
        {
            if ( EnumerableExtensions.TryCreateEach( Stops, out
                    IReadOnlyArray<GradientStop>? stops ) )
                gradBrush.Stops.AddRange( stops.ToReadOnly() );

            if ( GradientBegin.TryGetValue( out var gradientBegin) ) gradBrush.GradientBegin =
                gradientBegin;

            if ( GradientEnd.TryGetValue( out var gradientEnd ) ) gradBrush.GradientEnd = gradientEnd;
        } // if ()

        // The viewport DTO is first turned into a Viewport object, then copied onto the
        // destination's existing viewport, which is kept rather than replaced.
        if ( destination is IHasViewport hasViewport &&
             EnumerableExtensions.TryCreate( Viewport, out Viewport? viewport ) )
            viewport.CopyTo( hasViewport.Viewport );

        if ( destination is MediaBrush mediaBrush && RotationDegrees.TryGetValue( out var rotationDegrees ) )
            mediaBrush.Rotation = rotationDegrees;
    } // CopyTo()


    public ValueDto<bool>? IsColorReadOnly { get; set; }

    public ValueDto<Color>? BaseColor { get; set; }

    public ValueDto<Color>? BlendColor { get; set; }

    public ValueDto<Point>? GradientBegin { get; set; }

    public ValueDto<Point>? GradientEnd { get; set; }

    public GradientStopDto[]? Stops { get; set; }

    public PatternElementDto[]? Parts { get; set; }

    public ValueDto<float>? RotationDegrees { get; set; }

    public ViewportDto? Viewport { get; set; }
} // class BrushDto
