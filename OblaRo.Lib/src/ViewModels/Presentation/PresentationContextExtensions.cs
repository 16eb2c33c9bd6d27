/*
 * Extension methods on an IPresentationContext. The CanPublish overloads turn a single record, a
 * record set or drawings into a collection for the context's own CanPublish check. For drawings,
 * it collects the non-empty record sets of every MediaDrawing found in each drawing and its
 * descendants. AddUndoAction wraps a canvas change as an undo/redo entry.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    public static class PresentationContextExtensions
    {
        public static Task<bool> CanPublish(this IPresentationContext pc, IMediaRecord record) =>
            pc.CanPublish(new[] { record });

        public static Task<bool> CanPublish(this IPresentationContext pc, MediaRecordSet media) =>
            pc.CanPublish(new[] { media });

        /// <summary>
        /// The single drawing is wrapped as a one-item array so it goes through the same descendant
        /// search as the containers overload.
        /// </summary>
        public static Task<bool> CanPublish(this IPresentationContext pc, ICanvasDrawing d) =>
            pc.CanPublish(d.AsReadOnlyArrayOf());

        /// <summary>
        /// Record sets from all containers are flattened into one list, so a single CanPublish call
        /// covers every container. Media drawings with an empty RecordSet are skipped by the
        /// relation filter.
        /// </summary>
        public static Task<bool> CanPublish(this IPresentationContext pc, IReadOnlyArray<ICanvasDrawing> containers) =>
            pc.CanPublish(containers.SelectMany(p => p.FindRelations<MediaDrawing>(RelationScope.CurrentAndDescendants, d => !d.RecordSet.IsEmpty)).Select(d => d.RecordSet).ToReadOnly());

        /// <summary>
        /// Records <paramref name="change"/> in the presentation's undo history: undo applies its
        /// initial state to the presentation content, redo its final state. A change that changes
        /// nothing is not recorded.
        /// </summary>
        public static void AddUndoAction(this IPresentationContext pc, CanvasChange change, UserAction action)
        {
            if (change is null || !change.HasChanges)
                return;

            // The lambdas use this local value, so undo and redo act on the content that was
            // current when the action was recorded.
            var content = pc.PresentationContent;
            pc.UndoService.AddAction(new UndoRedoDelegates(
                () => change.ApplyInitial(content),
                () => change.ApplyFinal(content),
                action));
        }
    }
}
