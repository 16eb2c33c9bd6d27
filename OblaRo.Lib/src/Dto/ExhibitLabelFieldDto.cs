/*
 * Carries the settings of an exhibit label field in serializable wrappers and copies them back
 * onto a field. The constructor captures every setting, including a StyleDto snapshot of the text
 * style. CopyTo skips each wrapper that is null or holds no value, so a partly filled DTO updates
 * only the settings it contains.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto
{
    public class ExhibitLabelFieldDto : CreateableDto<ExhibitLabelField>
    {
        public ExhibitLabelFieldDto()
        {

        }

        public ExhibitLabelFieldDto(ExhibitLabelField s)
        {
            IsEnabled = ValueDto.Create(s.IsEnabled);
            Content = ValueDto.Create(s.Content);
            TextStyle = new StyleDto(s.TextStyle);
            CustomText = Dto.Create(s.CustomText);
            PrependValue = Dto.Create(s.PrependValue);
            AppendValue = Dto.Create(s.AppendValue);
            IncrementStart = Dto.Create(s.IncrementStart);

            ExhibitNumberContent = ValueDto.Create(s.ExhibitNumberContent);
        }

        public override void CopyTo(ExhibitLabelField destination, bool deepCopy = false)
        {
            // Each local helper accepts a null wrapper through the null-conditional call: null ==
            // true is false, so a property missing from the DTO leaves the destination untouched.
            void TryCopyContent(ValueDto<ExhibitLabelContent> value)
            {
                if (value?.TryGetValue(out var result) == true) destination.Content = result;
            }

            void TryCopyExhibitNumberContent(ValueDto<ExhibitNumberContent> value)
            {
                if (value?.TryGetValue(out var result) == true) destination.ExhibitNumberContent = result;
            }

            void TryCopyIsEnabled(ValueDto<bool> value)
            {
                if (value?.TryGetValue(out var result) == true) destination.IsEnabled = result;
            }

            TryCopyContent(Content);
            TryCopyExhibitNumberContent(ExhibitNumberContent);
            TryCopyIsEnabled(IsEnabled);

            // Only when TryCreate succeeds is the style copied, and it goes into the destination's
            // existing TextStyle object rather than replacing that object.
            if (EnumerableExtensions.TryCreate(TextStyle, out var textStyle)) textStyle.CopyTo(destination.TextStyle);
            // The string settings are checked only for a null wrapper, so any present wrapper
            // overwrites the destination with whatever its Value holds, empty or not.
            if (CustomText != null) destination.CustomText = CustomText.Value;
            if (PrependValue != null) destination.PrependValue = PrependValue.Value;
            if (AppendValue != null) destination.AppendValue = AppendValue.Value;
            if (IncrementStart != null) destination.IncrementStart = IncrementStart.Value;
        }

        public ValueDto<ExhibitLabelContent> Content { get; set; }
        public ValueDto<ExhibitNumberContent> ExhibitNumberContent { get; set; }
        public ValueDto<bool> IsEnabled { get; set; }

        public StyleDto TextStyle { get; set; }
        public StringDto CustomText { get; set; }
        public StringDto PrependValue { get; set; }
        public StringDto AppendValue { get; set; }
        public StringDto IncrementStart { get; set; }
    }
}
