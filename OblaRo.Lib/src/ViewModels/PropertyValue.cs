/*
 * Holds one named, display-only text row of a property list, along with flags the view reads to
 * decide how the row may be edited. Each typed constructor formats its value once and passes the
 * text to the string constructor, which turns null into an empty string. Subclasses set the
 * protected flags and may override Value.
 */
using System;
using OblaRo.ViewModels;


namespace OblaRo.ViewModels
{
    // NOTE: PropertyValues are intentionally not bindable to the case model because they are set via the UI
    // when a user is editing pending changes, and they don't want to rely on events being fired to
    // synchronize the state to the view layer.
    public class PropertyValue : ObservableObject
    {
        private int _index;

        private string _value;


        public PropertyValue(string fieldName, int? value) :
            this(fieldName, value.HasValue ? value.GetValueOrDefault().ToString() : null)
        { }


        public PropertyValue(string fieldName, bool? value) :
            this(fieldName, value.HasValue ? (value.GetValueOrDefault() ? "Yes" : "No") : null)
        { }


        /// <summary>
        /// For example, 3.14159 shows as 3.14 and 2.50 as 2.5, because the format drops trailing
        /// zeros.
        /// </summary>
        public PropertyValue(string fieldName, double? value) :
            this(fieldName, value.HasValue ? value.GetValueOrDefault().ToString("0.##") : null)
        { }


        /// <summary>
        /// For example, 1 h 2 min 3.456 s shows as 01:02:03.45. Whole days are not shown, so 26
        /// hours appears as 02:00:00.00.
        /// </summary>
        public PropertyValue(string fieldName, TimeSpan? value) :
            this(fieldName, value.HasValue ? value.GetValueOrDefault().ToString(@"hh\:mm\:ss\.ff") : null)
        { }


        /// <summary>
        /// This uses the current culture's default pattern and converts no time zone.
        /// </summary>
        public PropertyValue(string fieldName, DateTime? value) :
            this(fieldName, value.HasValue ? value.GetValueOrDefault().ToString() : null)
        { }


        public PropertyValue(string fieldName, PageLine? value) :
            this(fieldName, value.HasValue ? value.GetValueOrDefault().ToString() : null)
        { }


        public PropertyValue(string fieldName, string value)
        {
            Name = fieldName;
            _value = value ?? string.Empty;
        }

        
        public string ShowPopupCaption { get; protected set; } = "Change";


        public bool CanEditAsText { get; protected set; }


        public string Name { get; }


        public bool IsWriteable { get; protected set; }

        
        public bool HasPopupEditor { get; protected set; }


        public virtual string Value
        {
            get
            {
                return _value;
            }
            set
            {
                Notifier.SetProperty(ref _value, value);
            }
        }


        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                Notifier.SetProperty(ref _index, value);
            }
        }
    }
}
