/*
 * Contextual menu model for presentation canvases. PrepareForShowOverride picks the drawing the
 * menu acts on and stores it in ActiveContent. Setting ActiveContent raises change notifications
 * for every property derived from it. The colour and opacity setters copy the annotation's style,
 * change the live style, then record the difference as one undo action through the presentation's
 * undo history. The effect and blend-mode methods change the active drawing directly and record no
 * undo step.
 */
using System.Linq;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.ViewModels.Presentation
{
    [ServiceRegistrationAttribute(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IPresentationContextualMenuViewModel) })]
    public class PresentationContextualMenuViewModel : ContextualMenuViewModel, IPresentationContextualMenuViewModel
    {
        // Backing field for ActiveContent. It is set only through that property so that the
        // derived properties are notified.
        private ICanvasDrawing _activeContent;

        public PresentationContextualMenuViewModel(IViewModel target, IViewModelContext viewModelContext)
            : base(target, viewModelContext)
        {
        }

        // Public Methods

        public void SetBlendMode(BlendMode blendMode)
        {
            // Skipped when there is no active content or its Style is null.
            if (ActiveContent?.Style is { } a)
                a.BlendMode = blendMode;
        }

        // Both effect methods do nothing while ActiveContent is null.
        public void AddEffect(Effect effect) =>
            ActiveContent?.Effects.Add(effect);

        public void ClearEffects() =>
            ActiveContent?.Effects.Clear();

        // Protected Methods

        protected override bool PrepareForShowOverride()
        {
            // Presentation display windows get no contextual menu, and ActiveContent is left
            // unchanged.
            if (Target is IPresentationDisplayViewModel)
                return false;

            // The first contextual drawing that is not in an ongoing interaction is used.
            var dc = Target.ContextualContent.FirstOrDefault(v => !v.IsInteracting);
            // A drawing owned by an Annotation is replaced by that annotation, so the menu edits
            // the whole annotation rather than one of its parts.
            if (dc is IHasOwner t && t.Owner is Annotation a)
                dc = a;
            ActiveContent = dc;
            // The menu is shown only when some drawing was found.
            return dc != null;
        }

        // Public Properties

        public new ICanvasViewModel Target =>
            (ICanvasViewModel)base.Target;

        public ICanvasDrawing ActiveContent
        {
            get => _activeContent;
            set
            {
                // The dependent properties are notified only when the value actually changed.
                if (Notifier.SetProperty(ref _activeContent, value, out _, true))
                {
                    OnPropertyChanged(nameof(Annotation));
                    OnPropertyChanged(nameof(ActiveColor));
                    OnPropertyChanged(nameof(ActiveOpacity));
                    OnPropertyChanged(nameof(IsCanvas));
                    OnPropertyChanged(nameof(IsAnnotation));
                    OnPropertyChanged(nameof(IsColorable));
                    OnPropertyChanged(nameof(IsEditable));
                    OnPropertyChanged(nameof(ActiveContent));
                }
            }
        }

        public Annotation Annotation =>
            ActiveContent as Annotation;

        public bool IsAnnotation =>
            Annotation != null;

        public bool IsCanvas =>
            ActiveContent is Canvas;

        // Editing is currently allowed exactly when the predominant colour can be edited.
        public bool IsEditable =>
            IsColorable;

        public bool IsColorable =>
            Annotation?.Style.CanEditPredominantColor ?? false;

        public Color ActiveColor
        {
            get => Annotation?.Style.PredominantColor ?? Colors.Black;
            set
            {
                // Writes are ignored when there is no annotation or its colour is not editable.
                if (Annotation is not { } a || IsColorable is false)
                    return;

                // This snapshot of the old style lets CreateStyleChange build the initial state
                // for undo. If nothing differs, AddUndoAction records nothing.
                var o = a.Style.ToDataObject();
                // For filled styles, the fill and the stroke brush are coloured separately, each
                // only if it allows colour editing.
                if (a.Style is FilledStyle fs)
                {
                    if (fs.Fill?.CanEditPredominantColor == true)
                        fs.Fill.PredominantColor = value;
                    if (fs.Stroke?.Brush?.CanEditPredominantColor == true)
                        fs.Stroke.Brush.PredominantColor = value;
                }
                else
                {
                    a.Style.PredominantColor = value;
                }

                var c = CanvasChange.CreateStyleChange(a, o);
                var ua = new UserAction(UserActionType.AnnotationChangedColor, a.DisplayName);
                PresentationModel.AddUndoAction(c, ua);
                OnPropertyChanged(nameof(ActiveColor));
            }
        }

        public float ActiveOpacity
        {
            // Reads 1, fully opaque, when there is no annotation or style.
            get => Annotation?.Style?.Opacity ?? 1;
            set
            {
                if (Annotation is not { } a)
                    return;

                // Old style captured before mutation, as in ActiveColor, so the opacity change can
                // be undone.
                var o = a.Style.ToDataObject();
                a.Style.Opacity = value;

                var c = CanvasChange.CreateStyleChange(a, o);
                var ua = new UserAction(UserActionType.AnnotationChangedOpacity, a.DisplayName);
                PresentationModel.AddUndoAction(c, ua);
                OnPropertyChanged(nameof(ActiveOpacity));
            }
        }

        // Target must also implement IPresentationViewModel, or this cast throws.
        public IPresentationViewModel PresentationModel =>
            (IPresentationViewModel)Target;
    }
}
