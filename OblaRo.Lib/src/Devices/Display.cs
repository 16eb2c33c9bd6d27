using Autofac;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;

namespace OblaRo.Devices
{
    /// <summary>
    /// Represents a Windows Desktop Display or Monitor.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDisplay) })]
    public class Display : ConstructibleObject<Display>, IDisplay
    {
        #region Fields

        private string _name;
        private bool _isPrimary;
        private ExtentI _pixelBounds;
        private Size _scaledSize;
        private Vector _dpiScale;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Display"/> class.
        /// </summary>
        public Display()
        {
            // The default scale is 1, so ScaledSize starts equal to the pixel size and the
            // division in OnChanged has no zero divisor.
            DpiScale = new Vector(1f);
        }

        #endregion
        #region Methods

        /// <inheritdoc />
        public override void CopyTo(Display destination, bool deepCopy = false)
        {
            // ScaledSize is not copied because the destination recomputes it in OnChanged from
            // PixelBounds and DpiScale.
            destination.PixelBounds = PixelBounds;
            destination.Name = Name;
            destination.IsPrimary = IsPrimary;
            destination.DpiScale = DpiScale;
        }

        /// <inheritdoc />
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // ScaledSize is left out of the comparison because it is derived from PixelBounds and
            // DpiScale, which are compared.
            if (other is not Display otherDisplay)
            {
                return false;
            }

            if (IsPrimary != otherDisplay.IsPrimary)
            {
                return false;
            }

            if (Name != otherDisplay.Name)
            {
                return false;
            }

            if (!DpiScale.IsEquivalent(otherDisplay.DpiScale, tolerance))
            {
                return false;
            }

            return PixelBounds.IsEquivalent(otherDisplay.PixelBounds, tolerance);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return this.ToDiagnostic(DisplayName);
        }

        /// <inheritdoc />
        public event EventHandler Changed;

        /// <summary>
        /// Called to raise <see cref="Changed"/>.
        /// </summary>
        protected void OnChanged()
        {
            // Pixel size divided by DPI scale. For example, 3840x2160 at a scale of 1.5 gives
            // 2560x1440. Setting ScaledSize calls OnChanged again, but the recomputed value is
            // then unchanged, so SetProperty returns false and the recursion stops.
            ScaledSize = (PixelBounds.Size.ToSize() / DpiScale);
            Notifier.RaiseEvent(Changed);
        }

        #endregion
        #region Properties

        /// <inheritdoc />
        public Aspect Aspect => PixelBounds.Aspect;

        /// <summary>
        /// Gets/sets the pixel bounds of the display.
        /// </summary>
        public ExtentI PixelBounds
        {
            get => _pixelBounds;
            set
            {
                // An unchanged value returns early, so neither Changed nor the property
                // notifications fire.
                var changed = Notifier.SetProperty(ref _pixelBounds, value, out _);
                if (!changed)
                {
                    return;
                }

                OnChanged();
                OnPropertyChanged(nameof(Aspect));
                OnPropertyChanged(nameof(PixelBounds));
            }
        }

        /// <summary>
        /// Gets/sets the display size after applying display Dpi scale.
        /// This value is two-way bound, but should only be used as read-only.
        /// Used to help UI applications size a window correctly.
        /// </summary>
        public Size ScaledSize
        {
            get => _scaledSize;
            private set
            {
                var changed = Notifier.SetProperty(ref _scaledSize, value, out _);
                if (!changed)
                {
                    return;
                }

                OnChanged();
            }
        }

        /// <summary>
        /// Gets/sets the display name.
        /// This value is two-way bound.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                var changed = Notifier.SetProperty(ref _name, value, out _);
                if (!changed)
                {
                    return;
                }

                OnChanged();
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <inheritdoc />
        public virtual string DefaultName => $"Display ({PixelBounds.Size})";

        /// <inheritdoc />
        public string DisplayName => _name ?? string.Empty;

        /// <summary>
        /// Gets/sets a value indicating whether this display is the primary display.
        /// This value is two-way bound.
        /// </summary>
        public bool IsPrimary
        {
            get => _isPrimary;
            set
            {
                var changed = Notifier.SetProperty(ref _isPrimary, value, out _);
                if (!changed)
                {
                    return;
                }

                OnChanged();
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(IsPrimary));
            }
        }

        /// <summary>
        /// Gets/sets the Dots Per Inch (DPI) scaling factor in horizontal and vertical directions.
        /// This value is two-way bound.
        /// </summary>
        public Vector DpiScale
        {
            get => _dpiScale;
            set
            {
                // A change here alters ScaledSize through OnChanged even though the pixel bounds
                // stay the same.
                var changed = Notifier.SetProperty(ref _dpiScale, value, out _);
                if (!changed)
                {
                    return;
                }


                OnChanged();
                OnPropertyChanged(nameof(DpiScale));
            }
        }

        #endregion
    }
}
