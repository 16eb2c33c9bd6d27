/*
 * Records which media element is active on a script canvas, along with the media, text and video
 * container layouts and the text visibility, and puts back either the earlier or the later set.
 * The constructor reads the current values as final and takes the caller's previous values as
 * initial. Each Before hook refreshes the opposite side from the live canvas, so repeated undo and
 * redo follow what is actually shown. Media swaps go through ReplaceActive on the canvas element
 * list, whose returned change reports the element it displaced. Every hook does nothing when the
 * active canvas is not for the recorded script.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Drawing.Animation;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change that includes a script canvas active media element.
    /// </summary>
    public class ScriptActiveMediaElementChange : CanvasChange
    {
        public ScriptActiveMediaElementChange(ScriptCanvas canvas, ScriptElement? addedMedia, ScriptElement? removedMedia, bool initialTextVisibility, IDataObject? previousMediaLayout, IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
        {
            AddedMediaElement = addedMedia;
            RemovedMediaElement = removedMedia;
            FinalMediaLayout = canvas.MediaLayout.ToDataObject();
            FinalTextLayout = canvas.TextLayout.ToDataObject();
            FinalVideoLayout = canvas.VideoLayout.ToDataObject();
            InitialMediaLayout = previousMediaLayout ?? FinalMediaLayout;
            InitialTextLayout = previousTextLayout ?? FinalTextLayout;
            InitialVideoLayout = previousVideoLayout ?? FinalVideoLayout;
            FinalTextVisibility = canvas.TextElementContainer.IsVisible;
            InitialTextVisibility = initialTextVisibility;
            InitialScriptCanvas = canvas;
            // HasChanges is always true here, whatever the values; SceneChange combines it with
            // its own scene comparison.
            HasChanges = true;
        }

        /// <summary>
        /// Matches by script Id rather than by canvas reference. A non-script active canvas gives a
        /// null Id and so never matches the recorded script.
        /// </summary>
        protected bool TryGetScriptCanvas(ICanvasList content, [NotNullWhen(true)] out ScriptCanvas? scriptCanvas)
        {
            scriptCanvas = content.ActiveCanvas as ScriptCanvas;
            if (scriptCanvas?.Script.Id != InitialScriptCanvas?.Script.Id)
            {
                // The out value is reset so that callers never receive a canvas from another
                // script.
                scriptCanvas = null;
                return false;
            }

            return true;
        }

        protected override Task BeforeApplyInitial(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return Task.CompletedTask;
            }

            // Captures the live state as the final side just before undoing, so the next
            // ApplyFinal restores exactly what was shown.
            FinalMediaLayout = canvas.MediaLayout.ToDataObject();
            FinalTextLayout = canvas.TextLayout.ToDataObject();
            FinalVideoLayout = canvas.VideoLayout.ToDataObject();
            FinalTextVisibility = canvas.TextElementContainer.IsVisible;
            return base.BeforeApplyInitial(content);
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return;
            }

            // Text visibility is restored even when no media element has to be swapped.
            canvas.TextElementContainer.IsVisible = InitialTextVisibility;
            // Compares by reference. When both sides are the same element, or nothing was removed,
            // the initial layouts are not written back.
            if (AddedMediaElement != RemovedMediaElement)
            {
                var removed = RemovedMediaElement;
                if (removed != null)
                {
                    // When ReplaceActive returns a change of this type, its removed element becomes
                    // this change's added element, so a later redo brings back the element that
                    // was actually displaced.
                    if ((await canvas.Elements.ReplaceActive(canvas.MediaElementContainer, _ => removed)) is ScriptActiveMediaElementChange c)
                    {
                        AddedMediaElement = c.RemovedMediaElement;
                    }

                    // The stored initial layouts are copied into the canvas's existing container
                    // layouts, and only after the removed element is active again.
                    InitialMediaLayout.CopyTo(canvas.MediaElementContainer.Layout);
                    InitialTextLayout.CopyTo(canvas.TextElementContainer.Layout);
                    InitialVideoLayout.CopyTo(canvas.VideoElementContainer.Layout);
                }
            }
        }

        protected override Task BeforeApplyFinal(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return Task.CompletedTask;
            }

            InitialMediaLayout = canvas.MediaLayout.ToDataObject();
            InitialTextLayout = canvas.TextLayout.ToDataObject();
            InitialVideoLayout = canvas.VideoLayout.ToDataObject();
            // Captures the live state as the initial side, so the next ApplyInitial returns to
            // what was shown before this redo.
            InitialTextVisibility = canvas.TextElementContainer.IsVisible;
            return base.BeforeApplyFinal(content);
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return;
            }

            canvas.TextElementContainer.IsVisible = FinalTextVisibility;
            if (AddedMediaElement != RemovedMediaElement)
            {
                var added = AddedMediaElement;
                // Only a non-null added element is put back. The element that ReplaceActive
                // reports as displaced becomes RemovedMediaElement for the next undo.
                if (added != null && (await canvas.Elements.ReplaceActive(canvas.MediaElementContainer, _ => added)) is ScriptActiveMediaElementChange c)
                {
                    RemovedMediaElement = c.RemovedMediaElement;
                }
            }

            // Unlike ApplyInitial, the final layouts are always written, whether or not an element
            // was swapped.
            FinalMediaLayout.CopyTo(canvas.MediaElementContainer.Layout);
            FinalTextLayout.CopyTo(canvas.TextElementContainer.Layout);
            FinalVideoLayout.CopyTo(canvas.VideoElementContainer.Layout);
        }

        /// <summary>
        /// Kept only so its script Id can be matched against the active canvas in
        /// TryGetScriptCanvas.
        /// </summary>
        protected ScriptCanvas? InitialScriptCanvas { get; }
        public IDataObject? InitialMediaLayout { get; set; }
        public IDataObject? InitialTextLayout { get; set; }
        public IDataObject? InitialVideoLayout { get; set; }
        public IDataObject? FinalMediaLayout { get; set; }
        public IDataObject? FinalTextLayout { get; set; }
        public IDataObject? FinalVideoLayout { get; set; }
        public bool InitialTextVisibility { get; set; }
        public bool FinalTextVisibility { get; set; }
        public ScriptElement? AddedMediaElement { get; set; }
        public ScriptElement? RemovedMediaElement { get; set; }
    }
}
