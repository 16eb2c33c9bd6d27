/*
 * Adds a scene index and timeline position to the media element change: ApplyInitial shows the
 * earlier scene and seeks to its position, and ApplyFinal does the same for the later one. Each
 * Before hook refreshes the opposite side from the live canvas. As a result, a redo returns to
 * wherever the canvas was when the undo ran, not to the values read at construction. Every step is
 * skipped when the active canvas belongs to a different script.
 */
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using TimelineSeekOrigin = OblaRo.Graphics.Animation.TimelineSeekOrigin;

namespace OblaRo.Drawing
{
    /// <summary>
    /// A change that includes a script scene.
    /// </summary>
    public class SceneChange : ScriptActiveMediaElementChange
    {
        public SceneChange(ScriptCanvas canvas, int previousSceneIndex, TimeSpan previousScenePosition, ScriptElement? addedMedia, ScriptElement? removedMedia, bool initialTextVisibility, IDataObject? previousMediaLayout, IDataObject? previousVideoLayout, IDataObject? previousTextLayout)
            : base(canvas, addedMedia, removedMedia, initialTextVisibility, previousMediaLayout, previousVideoLayout, previousTextLayout)
        {
            // Uses index 0 when the canvas has no current scene.
            FinalSceneIndex = canvas.CurrentScene?.Index ?? 0;
            FinalScenePosition = canvas.SceneTimeline.Position;
            InitialSceneIndex = previousSceneIndex;
            InitialScenePosition = previousScenePosition;
            HasChanges = HasChanges || FinalSceneIndex != InitialSceneIndex; // No need to compare scene positions. Seeking scenes on timeline counts as a "change".
        }

        protected override Task BeforeApplyInitial(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return Task.CompletedTask;
            }

            // Records where the canvas is now, so the next ApplyFinal returns here.
            FinalSceneIndex = canvas.CurrentScene?.Index ?? 0;
            FinalScenePosition = canvas.SceneTimeline.Position;
            return base.BeforeApplyInitial(content);
        }

        protected override async Task OnApplyInitial(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return;
            }

            // Note that goto scene only if it's different than the current,
            // otherwise currently running on-cues would be interrupted
            var initialSceneIndex = InitialSceneIndex;
            // FinalSceneIndex was just refreshed to the current scene. Example: initial 2 and
            // current 5 gives ShowScene(2); initial 5 and current 5 only seeks.
            if (initialSceneIndex != FinalSceneIndex)
            {
                await canvas.ShowScene(initialSceneIndex);
            }

            // The seek always runs, measured from the start of the timeline, even when the scene
            // did not change.
            await canvas.SceneTimeline.Seek(InitialScenePosition, TimelineSeekOrigin.Begin);
            // The media element and layouts are restored only after the scene switch and seek have
            // finished.
            await base.OnApplyInitial(content);
        }

        protected override Task BeforeApplyFinal(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return Task.CompletedTask;
            }

            // Records the present scene and position, so the next ApplyInitial returns here.
            InitialSceneIndex = canvas.CurrentScene?.Index ?? 0;
            InitialScenePosition = canvas.SceneTimeline.Position;
            return base.BeforeApplyFinal(content);
        }

        protected override async Task OnApplyFinal(ICanvasList content)
        {
            if (!TryGetScriptCanvas(content, out var canvas))
            {
                return;
            }

            // Goto scene only if it's different than the current,
            // otherwise currently running on-cues would be interrupted
            var finalSceneIndex = FinalSceneIndex;
            if (finalSceneIndex != InitialSceneIndex)
            {
                await canvas.ShowScene(finalSceneIndex);
            }

            // As in ApplyInitial, the seek runs whether or not the scene changed, and the base
            // media restore follows it.
            await canvas.SceneTimeline.Seek(FinalScenePosition, TimelineSeekOrigin.Begin);
            await base.OnApplyFinal(content);
        }

        public TimeSpan InitialScenePosition { get; set; }
        public TimeSpan FinalScenePosition { get; set; }
        public int InitialSceneIndex { get; set; }
        public int FinalSceneIndex { get; set; }
    }
}
