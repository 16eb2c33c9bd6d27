/*
 * A filled style that adds a TextFormat, which is included in equivalence and serialization and
 * scaled by transforms. Format_Changed relays changes inside the current format as changes of the
 * style, in the same way StrokedStyle relays its stroke.
 */
using System;

using OblaRo.Data;

namespace OblaRo.Drawing
{
    public class TextStyle : FilledStyle
    {
        public TextStyle()
        {
            Format = new TextFormat();

            // This hack is required because the above assignment triggers PropertyChanged,
            // which the notifier interprets as a request to invalidate the platform instance.
            _format = Format;
        }

        public override Style CloneEmpty()
        {
            return new TextStyle();
        }

        /// <summary>
        /// Lets callers announce a Format PropertyChanged after they change the format object in
        /// place, since the setter notifies only when the stored value changes.
        /// </summary>
        public void RaiseFormatPropertyChanged()
        {
            OnPropertyChanged(nameof(Format));
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance))
                return false;

            if (!(other is TextStyle b))
                return false;

            return b.Format.IsEquivalent(Format, tolerance);
        }

        public override Style Transform(ITransform matrix)
        {
            var r = (TextStyle)base.Transform(matrix);
            // The clone's font size is set to this style's font size passed through
            // matrix.Transform.
            r.Format.FontSize = matrix.Transform(Format.FontSize);
            return r;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<TextStyle>()
                .Add("Format", (r) => r.Format, (r, v) => r.Format = v);
        }

        private void Format_Changed(object? sender, EventArgs e)
        {
            OnChanged();
        }

        private TextFormat? _format;

        public TextFormat? Format
        {
            get => _format;
            set
            {
                if (!Notifier.SetProperty(ref _format, value, out var oldValue))
                    return;

                // The handler moves with the value, so only changes in the current format reach
                // OnChanged.
                if (oldValue != null)
                    oldValue.Changed -= Format_Changed;

                if (value != null)
                    value.Changed += Format_Changed;

                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
