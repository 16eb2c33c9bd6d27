/*
 * Holds blur settings for annotations: a radius and a feathered-edge flag whose setters report
 * changes through Notifier, plus preset radius options. The constructor builds the presets, then
 * sets defaults. CopyTo passes these values to another BlurAnnotationSettings, or adds a
 * BlurEffect to an annotation that has none.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using System.Linq;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings
{
    public class BlurAnnotationSettings : FilledAnnotationSettings
    {
        private float _blurRadius;
        private bool _useFeatheredEdges;

        #region Options

        public Options<float> BlurRadiusOptions { get; } = new Options<float>();

        #endregion

        public BlurAnnotationSettings()
        {
            // Presets come first; with the radius default of 12.0 below, "Moderate Blur" matches
            // as selected.
            InitializeOptions();

            FillColor = Colors.White;
            FillPattern = new MediaBrush();
            StrokeThickness = 0;
            BlurRadius = 12.0f;
            UseFeatheredEdges = false;
        }

        public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            // Base values reach any settings type; blur fields are copied only when the target is
            // also BlurAnnotationSettings.
            var blurDest = destination as BlurAnnotationSettings;
            if (blurDest is not null)
            {
                blurDest.UseFeatheredEdges = UseFeatheredEdges;
                blurDest.BlurRadius = BlurRadius;
            }
        }

        public override void CopyTo(Annotation destination, bool deepCopy = false)
        {
            base.CopyTo(destination, deepCopy);

            // An existing BlurEffect is left untouched, so repeated copies neither stack blurs nor
            // update its radius.
            if (destination is ObscureAnnotation obs && !obs.Effects.ReadOnly.OfType<BlurEffect>().Any())
            {
                obs.Effects.Add(new BlurEffect(BlurRadius) { UseFeatheredEdges = UseFeatheredEdges });
            }

            if (destination is FocusAnnotation focus && !focus.MediaEffects.ReadOnly.OfType<BlurEffect>().Any())
            {
                // Focus annotations get feathered edges whatever UseFeatheredEdges says, and
                // children are not blurred.
                focus.MediaEffects.Add(new BlurEffect(BlurRadius) { UseFeatheredEdges = true, BlurChildren = false });
            }
        }

        private void InitializeOptions()
        {
            // Choosing an option sets BlurRadius; an option counts as current when the radius
            // IsEquivalent to its value, e.g. 18.0 matches "Intense Blur".
            BlurRadiusOptions.SetItems(ReadOnlyArray.ToReadOnly(new[]
            {
                new Option<float>("Slight Blur", 9.0f, v => BlurRadius = v, v => BlurRadius.IsEquivalent(v)),
                new Option<float>("Moderate Blur", 12.0f, v => BlurRadius = v, v => BlurRadius.IsEquivalent(v)),
                new Option<float>("Intense Blur", 18.0f, v => BlurRadius = v, v => BlurRadius.IsEquivalent(v)),
                new Option<float>("Very Intense Blur", 30.0f, v => BlurRadius = v, v => BlurRadius.IsEquivalent(v)),
            }));
        }

        #region Properties

        public bool UseFeatheredEdges
        {
            get => _useFeatheredEdges;
            set => Notifier.SetProperty(ref _useFeatheredEdges, value);
        }

        public float BlurRadius
        {
            get => _blurRadius;
            set => Notifier.SetProperty(ref _blurRadius, value);
        }

        #endregion
    }
}
