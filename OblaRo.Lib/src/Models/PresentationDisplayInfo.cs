/*
 * Describes a display for presentation by its pixel bounds, name and selection state, raising
 * change notifications on each property. Instances can be built from an IDisplay or copied field
 * by field. They are compared by bounds, either exactly or by percent overlap.
 */
using OblaRo.Devices;
using OblaRo.Spatial;

namespace OblaRo.Models
{
    public class PresentationDisplayInfo : ConstructibleObject<PresentationDisplayInfo>, IDisplayInfo
    {
        public PresentationDisplayInfo() { }

        public PresentationDisplayInfo(IDisplay display, bool isSelected = false)
        {
            PixelBounds = display.PixelBounds;
            Name = display.Name;
            IsSelected = isSelected;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!(other is PresentationDisplayInfo p))
            {
                return false;
            }

            // With a percent tolerance, bounds that overlap by at least tolerance.Value are
            // equivalent. Below that, and in every other mode, only identical bounds match. Name
            // and selection are ignored.
            if (tolerance.Mode == ToleranceMode.PercentDifference)
            {
                if (p.PixelBounds.GetPercentOverlap(PixelBounds) >= tolerance.Value)
                {
                    return true;
                }
            }

            return p.PixelBounds == PixelBounds;
        }

        /// <summary>
        /// Copies all three properties. deepCopy has no effect because each is a value or a string.
        /// </summary>
        public override void CopyTo(PresentationDisplayInfo destination, bool deepCopy = false)
        {
            destination.PixelBounds = PixelBounds;
            destination.Name = Name;
            destination.IsSelected = IsSelected;
        }

        protected Tolerance DefaultEquivalencyTolerance => Tolerance.None;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // When SetProperty reports no change, the extra notification is skipped.
                if (!Notifier.SetProperty(ref _isSelected, value, out _, true, nameof(IsSelected))) return;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private ExtentI _pixelBounds;
        public ExtentI PixelBounds
        {
            get => _pixelBounds;
            set
            {
                if (!Notifier.SetProperty(ref _pixelBounds, value, out _, true, nameof(PixelBounds))) return;
                OnPropertyChanged(nameof(PixelBounds));
            }
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                if (!Notifier.SetProperty(ref _name, value, out _, true, nameof(Name))) return;
                OnPropertyChanged(nameof(Name));
            }
        }
    }
}
