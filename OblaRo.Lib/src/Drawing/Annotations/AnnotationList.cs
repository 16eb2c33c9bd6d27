/*
 * Keeps a drawing's child list in step with its annotations. After each collection change it syncs
 * annotation children between a MediaDrawing and any syncing AnnotatedAnnotation, moves the media
 * effects of removed and added annotations, then rebuilds the Annotations mirror. FindMedia
 * chooses which drawing receives effects or synced annotations. Add can also place an item above
 * the highest arranged z-index.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class AnnotationList : DrawingChildList
{
    // Mirror of the Annotation children, in the same order.
    private ObservableList<Annotation> AnnotationsInternal { get; } = [ ];

    public AnnotationList(AnnotatedDrawing owner) : base(owner)
    {
        Guard.IsNotNull(owner, nameof(owner));
    }

    /// <summary>
    /// With arrangeToTop the ZIndex becomes the highest arranged index plus one, or 1 when no range
    /// exists, kept within the ZIndex limits. For example, a maximum of 4 gives 5.
    /// </summary>
    public void Add(CanvasDrawing item, bool arrangeToTop)
    {
        if (!arrangeToTop)
        {
            Add(item);
            return;
        }

        // The lock spans reading the top index and adding, so the computed ZIndex stays on top.
        using var locker = TimedLocker.Lock(SyncRoot);
        int newIndex = 0;

        if (!TryGetArrangedZIndexRange(out _, out int maxIndex))
        {
            maxIndex = 0;
        }

        newIndex = maxIndex.ConstrainedAdd(1, Constants.ZIndexMin, Constants.ZIndexMax);

        item.ZIndex = newIndex;

        Add(item);
    }

    // Keeps the Annotations mirror in sync, moves the media effects of added and removed annotations, and propagates annotations between the media and any AnnotatedAnnotation that syncs with it
    protected override void OnCollectionChangedOverride(ICollectionChanges<CanvasDrawing> changes)
    {
        base.OnCollectionChangedOverride(changes);

        // Only Annotation items take part in syncing and effect handling.
        var added = changes.Added.ToReadOnlyWhereOfType<Annotation>();
        var removed = changes.Removed.ToReadOnlyWhereOfType<Annotation>();
        SyncAnnotations(added, removed);

        // Removal runs before adding, so an annotation replaced under the same Id keeps its
        // effects.
        var removedIds = removed.SelectToReadOnly(r => r.Id);
        RemoveMediaEffects(removedIds);
        AddMediaEffects(added);

        // The mirror is rebuilt from the whole list, so it keeps the children's order.
        AnnotationsInternal.SetItems(ReadOnly.ToReadOnlyWhereOfType<Annotation>());
    }

    /// <summary>
    /// Appends every MediaEffect of the added annotations to the effect-target media. Nothing
    /// happens when the list is empty or no media is found.
    /// </summary>
    private void AddMediaEffects(IReadOnlyArray<Annotation> added)
    {
        if (added.Count == 0)
        {
            return;
        }

        var media = FindMedia(forMediaEffects: true);
        if (media is null)
        {
            return;
        }

        var effects = added.SelectMany(a => a.MediaEffects.ReadOnly).ToReadOnly();

        media.Effects.AddRange(effects);
    }

    /// <summary>
    /// Effects without an OwnerId, or owned by an annotation that remains, are kept.
    /// </summary>
    private void RemoveMediaEffects(IReadOnlyArray<int> removedIds)
    {
        if (removedIds.Count == 0)
        {
            return;
        }

        var media = FindMedia(forMediaEffects: true);
        if (media is null)
        {
            return;
        }

        media.Effects.RemoveAll(e => e.OwnerId.HasValue && removedIds.Contains(e.OwnerId.Value));
    }

    private void SyncAnnotations(IReadOnlyArray<Annotation> added, IReadOnlyArray<Annotation> removed)
    {
        if (added.Count == 0 && removed.Count == 0)
        {
            return;
        }

        if (Owner is MediaDrawing)
        {
            // A newly added syncing AnnotatedAnnotation gets its children replaced by shallow
            // clones of every annotation it accepts.
            foreach (var aac in added.OfType<AnnotatedAnnotation>().Where(a => a.IsSyncingAnnotationsWithMedia))
            {
                var annotations = ReadOnly.OfType<Annotation>()
                    .Where(a => aac.CanHaveAnnotation(a))
                    .SelectClonesToReadOnly(deepCopy: false);

                aac.Children.SetItems(annotations);
            }

            // The mirror still holds the pre-change list here, so new annotations are not updated
            // twice.
            foreach (var aac in Annotations.ReadOnly.OfType<AnnotatedAnnotation>().Where(a => a.IsSyncingAnnotationsWithMedia))
            {
                var annotations = added.Where(a => aac.CanHaveAnnotation(a)).SelectClonesToReadOnly(deepCopy: false);
                aac.Children.AddRange(annotations);
                aac.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
            }

            return;
        }

        // Changes made inside a syncing AnnotatedAnnotation, or inside an AnnotationDrawing it
        // owns, are copied to the media. Removals match by Id.
        if (Owner is AnnotatedAnnotation { IsSyncingAnnotationsWithMedia: true } && FindMedia(forMediaEffects: false) is { } media1)
        {
            var annotations1 = added.Where(a => media1.CanHaveAnnotation(a)).SelectClonesToReadOnly(deepCopy: false);
            media1.Children.AddRange(annotations1);
            media1.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
        }

        if (Owner is AnnotationDrawing { Owner: AnnotatedAnnotation { IsSyncingAnnotationsWithMedia: true } } && FindMedia(forMediaEffects: false) is { } media2)
        {
            var annotations2 = added.Where(a => media2.CanHaveAnnotation(a)).SelectClonesToReadOnly(deepCopy: false);
            media2.Children.AddRange(annotations2);
            media2.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
        }
    }

    /// <summary>
    /// Checks the owner as a MediaDrawing first. For effects it then checks the owner, then an
    /// ancestor, for an AnnotationDrawing filled with a MediaBrush. Next comes a MediaDrawing
    /// parent of the owner's owner, and last a MediaDrawing ancestor. Returns null if none matches.
    /// </summary>
    private AnnotatedDrawing? FindMedia(bool forMediaEffects)
    {
        AnnotatedDrawing? media = Owner as AnnotatedDrawing;
        if (media is MediaDrawing)
        {
            return media;
        }

        if (forMediaEffects)
        {
            if (Owner is AnnotationDrawing anno && anno.GetFill() is MediaBrush)
            {
                return anno;
            }
            media = Owner?.FindAncestors<AnnotationDrawing>(d => d.GetFill() is MediaBrush).FirstOrDefault(); 

            if (media is not null)
            {
                return media;
            }
        }
        
        media = (Owner as AnnotationDrawing)?.Owner?.Parent as MediaDrawing;
        if (media is not null)
        {
            return media;
        }

        return Owner?.FindAncestors<MediaDrawing>().FirstOrDefault();
    }    

    public IReadOnlyObservableList<Annotation> Annotations => AnnotationsInternal;
}
