/*
 * Describes one field of an exhibit label: the content it shows, how its exhibit number is formed,
 * optional prepended, appended and custom text, a starting increment string and the text style
 * used to draw it. Every setter except IsEnabled raises Changed through OnChanged and then
 * OnPropertyChanged when SetProperty reports a new value. Edits made inside the current TextStyle
 * are forwarded to Changed as well. Serialization registers each value through the same
 * properties, and IsEquivalent compares them all, passing the tolerance only to the text style.
 */
using System;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Graphics.Text;

namespace  OblaRo.Models
{
    //========================================================================================================

    public class ExhibitLabelField : SerializableObject<ExhibitLabelField>
    {
        //----------------------------------------------------------------------------------------------------

        private bool _isEnabled = true;
        private string _appendValue = string.Empty;
        private string _prependValue = string.Empty;
        private string _customText = string.Empty;
        /// <summary>
        /// Default starting value used until IncrementStart is set or loaded; it is kept as a
        /// string, not a number.
        /// </summary>
        private string _incrementStart = "0001";

        private ExhibitLabelContent _content;
        private ExhibitNumberContent _exhibitNumberContent;
        private TextStyle _textStyle;

        //----------------------------------------------------------------------------------------------------

        public event EventHandler Changed;

        //----------------------------------------------------------------------------------------------------

        public ExhibitLabelField() : this(ExhibitLabelContent.Blank) { }

        /// <summary>
        /// CreateDefaultTextStyle builds the style at 22 points and the constructor then overwrites
        /// the size, so new ExhibitLabelField(content) ends up with a 12-point font.
        /// </summary>
        public ExhibitLabelField(ExhibitLabelContent content, float fontSize = 12)
            : base (DataObjectType.Unknown)
        {
            Content = content;
            this.ExhibitNumberContent = ExhibitNumberContent.MediaId;
            // The style is stored in the field directly rather than through the TextStyle
            // property, so its Changed subscription is added by hand two lines below; Content
            // above goes through its setter and can raise Changed before any listener exists.
            _textStyle = CreateDefaultTextStyle(22f);
            _textStyle.Format.FontSize = fontSize;
            _textStyle.Changed += TextStyle_Changed;
        }

        //----------------------------------------------------------------------------------------------------

        private void TextStyle_Changed(object sender, EventArgs e)
        {
            // Turns any edit inside the current style into this field's own Changed event.
            OnChanged();
        }


        //----------------------------------------------------------------------------------------------------

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // Checks stop at the first difference; strings use ordinary equality, so case and
            // whitespace count.
            if (other is not ExhibitLabelField otherLabel)
            {
                return false;
            }

            if (this.Content != otherLabel.Content || this.IsEnabled != otherLabel.IsEnabled)
            {
                return false;
            }
            
            if (this.ExhibitNumberContent != otherLabel.ExhibitNumberContent || this.IsEnabled != otherLabel.IsEnabled)
            {
                return false;
            }

            if (this.CustomText != otherLabel.CustomText)
            {
                return false;
            }

            if (this.PrependValue != otherLabel.PrependValue)
            {
                return false;
            }

            if (this.AppendValue != otherLabel.AppendValue)
            {
                return false;
            }

            if (this.IncrementStart != otherLabel.IncrementStart)
            {
                return false;
            }

            // Only the style comparison receives the tolerance.
            return this.TextStyle.IsEquivalent(otherLabel.TextStyle, tolerance);
        }

        //----------------------------------------------------------------------------------------------------

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Values are read and written through the public properties, so loading TextStyle goes
            // through its setter and rewires the change subscription.
            fields.ForType<ExhibitLabelField>()
                .Add<ExhibitLabelContent>("Content", r => r.Content, (r, v) => r.Content = v)
                .Add<ExhibitNumberContent>("ExhibitNumberContent", r => r.ExhibitNumberContent, (r, v) => r.ExhibitNumberContent = v)
                .Add<bool>("IsEnabled", r => r.IsEnabled, (r, v) => r.IsEnabled = v)
                .Add<TextStyle>("TextStyle", r => r.TextStyle, (r, v) => r.TextStyle = v)
                .Add<string>("CustomText", r => r.CustomText, (r, v) => r.CustomText = v)
                .Add<string>("PrependValue", r => r.PrependValue, (r, v) => r.PrependValue = v)
                .Add<string>("AppendValue", r => r.AppendValue, (r, v) => r.AppendValue = v)
                .Add<string>("IncrementStart", r => r.IncrementStart, (r, v) => r.IncrementStart = v);
        }

        //----------------------------------------------------------------------------------------------------

        public static TextStyle CreateDefaultTextStyle(float fontSize = 22f)
        {
            // Each call builds a new style: solid black, centered, in Source Sans Pro at the given
            // size.
            return new TextStyle
            {
                Fill = Brushes.SolidBlack,
                Format = { FontSize = fontSize, FontFamily = "Source Sans Pro", Alignment = TextAlign.Center }
            };
        }

        //----------------------------------------------------------------------------------------------------

        protected void OnChanged()
        {
            // Raised through the notifier; the setters call this before their property-change
            // notification.
            Notifier.RaiseEvent(Changed);
        }

        //----------------------------------------------------------------------------------------------------

        public ExhibitLabelContent Content
        {
            get => _content;
            set
            {
                // Listeners are notified only when SetProperty reports a change; Changed fires
                // before the property-change notification.
                if (Notifier.SetProperty(ref _content, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(Content));
                }
            }
        }

        public ExhibitNumberContent ExhibitNumberContent
        {
            get => _exhibitNumberContent;
            set
            {
                if (Notifier.SetProperty(ref _exhibitNumberContent, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(ExhibitNumberContent));
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Unlike the other setters here, this one does not call OnChanged, so toggling it
                // does not raise Changed.
                Notifier.SetProperty(ref _isEnabled, value);
            }
        }

        public TextStyle TextStyle
        {
            get => _textStyle;
            set
            {
                // On a real change the handler moves from the old style to the new one, so edits
                // to a replaced style stop raising Changed and edits to the new one start; a null
                // style is allowed and simply gets no subscription.
                if (Notifier.SetProperty(ref _textStyle, value, out var oldValue))
                {
                    if (oldValue is not null)
                    {
                        oldValue.Changed -= TextStyle_Changed;
                    }

                    if (value is not null)
                    {
                        value.Changed += TextStyle_Changed;
                    }

                    OnChanged();
                    OnPropertyChanged(nameof(TextStyle));
                }
            }
        }

        public string CustomText
        {
            get => _customText;
            set
            {
                if (Notifier.SetProperty(ref _customText, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(CustomText));
                }
            }
        }

        public string PrependValue
        {
            get => _prependValue;
            set
            {
                if (Notifier.SetProperty(ref _prependValue, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(PrependValue));
                }
            }
        }

        public string AppendValue
        {
            get => _appendValue;
            set
            {
                if (Notifier.SetProperty(ref _appendValue, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(AppendValue));
                }
            }
        }

        public string IncrementStart
        {
            get => _incrementStart;
            set
            {
                if (Notifier.SetProperty(ref _incrementStart, value, out var oldValue))
                {
                    OnChanged();
                    OnPropertyChanged(nameof(IncrementStart));
                }
            }
        }
    }
}
