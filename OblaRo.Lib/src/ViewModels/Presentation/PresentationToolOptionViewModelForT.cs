/*
 * Wraps one typed value as a selectable tool option with a display header. The generic class's
 * shorter constructors all chain to its four-argument constructor, and the points and percent
 * subclasses supply a formatted header instead of the value's own text.
 */
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    public class PresentationToolOptionViewModel<T> : PresentationToolOptionViewModel
    {
        public PresentationToolOptionViewModel(T value, IViewModelContext viewModelContext)
            : this(value, null, false, viewModelContext)
        {
        }

        public PresentationToolOptionViewModel(T value, string header, IViewModelContext viewModelContext)
            : this(value, header, false, viewModelContext)
        {
        }

        public PresentationToolOptionViewModel(T value, bool isSelected, IViewModelContext viewModelContext)
            : this(value, null, isSelected, viewModelContext)
        {
        }

        /// <summary>
        /// The other constructors of this class reach here with a null header, a false selection,
        /// or both, so the defaults are set in one place.
        /// </summary>
        public PresentationToolOptionViewModel(T value, string header, bool isSelected, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            Value = value;
            IsSelected = isSelected;
            // Header falls back to the value text, then to an empty string, so it is never null.
            Header = header ?? value?.ToString() ?? string.Empty;
        }

        public string Header { get; }

        public T Value { get; }
    }

    public class PresentationToolPointsViewModel : PresentationToolOptionViewModel<float>
    {
        public PresentationToolPointsViewModel(float value, IViewModelContext viewModelContext)
            : this(value, false, viewModelContext)
        {
        }

        /// <summary>
        /// The header is the number followed by "pt", so a value of 2.5 shows as "2.5 pt".
        /// </summary>
        public PresentationToolPointsViewModel(float value, bool isSelected, IViewModelContext viewModelContext)
            : base(value, $"{value} pt", isSelected, viewModelContext)
        {
        }
    }

    public class PresentationToolPercentViewModel : PresentationToolOptionViewModel<float>
    {
        public PresentationToolPercentViewModel(float value, IViewModelContext viewModelContext)
            : this(value, false, viewModelContext)
        {
        }

        /// <summary>
        /// The value is read as a fraction and scaled by 100, then rounded to a whole number by the
        /// "0" format, so 0.333 shows as "33 %".
        /// </summary>
        public PresentationToolPercentViewModel(float value, bool isSelected, IViewModelContext viewModelContext)
            : base(value, $"{value * 100:0} %", isSelected, viewModelContext)
        {
        }
    }
}
