/*
 * Serves as the XML root for a treatment or clip. It holds record metadata (name, order, flags,
 * media id, lock state, limit) and, when built from a drawing, the drawing itself, its annotations
 * and its parent layout. The Clip constructor stores only metadata; the other constructor also
 * captures the MediaDrawing. Restoring is split across two CopyTo methods: one applies metadata to
 * an IAnnotationRecord, the other applies drawing, layout, lock state and annotations to a
 * MediaDrawing. A caller restoring both must call each.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

[System.Xml.Serialization.XmlRoot("OblaRoMediaTreatment")]
public class TreatmentDto : RootDto<MediaDrawing>
{
    /// <summary>
    /// Passed to the base class by every constructor as the document version.
    /// </summary>
    private static readonly Version CurrentVersion = new(1, 2, 0, 0);

    public TreatmentDto() : base(CurrentVersion)
    {
        // A new instance defaults to the Treatment media type. A MediaType read from XML, or set
        // by the other constructors, replaces it.
        MediaType = Dto.Create(global::OblaRo.Models.MediaType.Treatment);
    }

    /// <summary>
    /// Clip records carry no drawing, so Media, Annotations, ParentLayout and the shared id lists
    /// stay null here.
    /// </summary>
    public TreatmentDto(Clip record) : base(CurrentVersion)
    {
        DisplayOrder = Dto.Create(record.DisplayOrder);
        Flags = Dto.Create((int)record.Flags);
        MediaId = record.MediaId.ToString();
        Name = Dto.Create(record.Name);
        var isPaneContentLocked = record.Attributes?.IsPaneContentLocked ?? false;
        IsPaneContentLocked = Dto.Create(isPaneContentLocked);
        MediaType = Dto.Create(record.MediaType);

        if (record is Clip clip && clip.Limit is { } limit)
        {
            Limit = new LimitDto(clip.MediaId, limit);
        }
    }

    public TreatmentDto(IAnnotationRecord record, MediaDrawing source) : base(CurrentVersion)
    {
        DisplayOrder = Dto.Create(record.DisplayOrder);
        Flags = Dto.Create((int)record.Flags);
        MediaId = record.MediaId.ToString();
        Name = Dto.Create(record.Name);

        // Shared media ids are flattened to strings. CopyTo(IAnnotationRecord) does not read them
        // back.
        SharedTreatmentMediaIds = record.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString());
        SharedClipMediaIds = record.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString());
        if (source.ParentLayout is { } p)
        {
            ParentLayout = new LayoutDto(p);
        }
        // Only children that are Annotation instances are kept; other child types of the drawing
        // are not serialized.
        Annotations = source.Children.ReadOnly.OfType<Annotation>().SelectToArray(a => new AnnotationDto(a));

        // Lock state comes from the record's attributes first, then from the parent MediaPane's
        // IsContentLocked, then defaults to false.
        var isPaneContentLocked = record.Attributes?.IsPaneContentLocked ?? ((source.Parent as MediaPane)?.IsContentLocked ?? false);
        IsPaneContentLocked = Dto.Create(isPaneContentLocked);
        Media = new DrawingDto(source);
        MediaType = Dto.Create(record.MediaType);

        if (record is Clip clip && clip.Limit is { } limit)
        {
            Limit = new LimitDto(clip.MediaId, limit);
        }
    }

    /// <summary>
    /// The base override always includes annotations.
    /// </summary>
    public sealed override void CopyTo(MediaDrawing destination, bool deepCopy = false) => CopyTo(destination, false, deepCopy);

    public void CopyTo(Models.IAnnotationRecord destination)
    {
        if (destination == null)
            return;

        // The barcode id is applied only when MediaId parses as a level-3 id; otherwise BarcodeId
        // is left as it is.
        if (Models.MediaId.TryParse(MediaId, out Models.MediaId id) && id.Level == 3)
            destination.BarcodeId = id.L3BarcodeId;

        if (Name.TryGetValue(out string name))
            destination.Name = name;

        if (DisplayOrder.TryGetValue(out int displayOrder))
            destination.DisplayOrder = displayOrder;

        if (Flags.TryGetValue(out int f))
            destination.Flags = (L3Flags)f;

        if (IsPaneContentLocked.TryGetValue(out bool isPaneContentLocked))
            destination.GetAttributes().IsPaneContentLocked = isPaneContentLocked;

        // An existing limit is reused and overwritten, or a new one is created. Assigning it back
        // attaches a newly created limit to the destination.
        if (Limit is { } limit && destination is IHasLimit l)
        {
            var actual = (Models.Limit)l.Limit ?? l.CreateLimit();
            limit.CopyTo(actual, false);
            l.Limit = actual;
        }

        // After the copy, any shared treatment and clip lists on the destination's attributes are
        // cleared.
        if (destination.Attributes is { } a)
        {
            if (a.SharedTreatments is not null)
                a.SharedTreatments = null;

            if (a.SharedClips is not null)
                a.SharedClips = null;
        }
    }

    public void CopyTo(MediaDrawing destination, bool doNotIncludeAnnotations, bool deepCopy)
    {
        // When Media yields a CanvasDrawing, its contents are copied onto the destination before
        // layout and lock state are set.
        if (Media.TryCreate(out CanvasDrawing drawing))
        {
            drawing.CopyTo(destination, false, true, false, deepCopy);
        }

        if (ParentLayout.TryCreate(out Layout parentLayout))
        {
            destination.ParentLayout = parentLayout;
        }

        if (IsPaneContentLocked.TryGetValue(out bool isParentContentLocked))
        {
            destination.IsParentContentLocked = isParentContentLocked;
        }

        // With doNotIncludeAnnotations set, the destination's existing children are left
        // untouched.
        if (doNotIncludeAnnotations)
            return;

        if (Annotations.TryCreateEach(out var anns, false))
        {
            // Annotations filled with a MediaBrush are repointed at the destination's own brush
            // media, so they show the same media as the drawing they now belong to.
            if (destination.Style.Fill is MediaBrush b)
            {
                foreach(var y in anns)
                {
                    if (y.Style is FilledStyle f && f.Fill is MediaBrush fb)
                        fb.Media = b.Media;
                }
            }

            // SetItems replaces the child list with the restored annotations.
            destination.Children.SetItems(anns);
        }
    }

    public LayoutDto ParentLayout
    {
        get;
        set;
    }

    public DrawingDto Media
    {
        get;
        set;
    }

    public AnnotationDto[] Annotations
    {
        get;
        set;
    }

    public ValueDto<global::OblaRo.Models.MediaType> MediaType
    {
        get;
        set;
    }

    public string MediaId
    {
        get;
        set;
    }

    public StringDto Name
    {
        get;
        set;
    }

    public ValueDto<int> DisplayOrder
    {
        get;
        set;
    }

    public ValueDto<int> Flags
    {
        get;
        set;
    }

    public ValueDto<bool> IsPaneContentLocked
    {
        get;
        set;
    }

    public string[] SharedTreatmentMediaIds
    {
        get;
        set;
    }

    public string[] SharedClipMediaIds
    {
        get;
        set;
    }

    public LimitDto Limit
    {
        get;
        set;
    }
}
