/*
 * Turns enum values into display text: converting to string uses the first DescriptionAttribute on
 * the value's field, or the member name when there is none or it is empty, and every other
 * conversion goes to EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace OblaRo.Converters;

public class EnumDescriptionTypeConverter : EnumConverter
{
    public EnumDescriptionTypeConverter(Type type) : base(type) { }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture,
        object value, Type destinationType)
    {
        if (destinationType == typeof(string))
        {
            if (value != null)
            {
                // Combined flags or undefined numeric values name no field, so fi is null and an
                // empty string is returned.
                FieldInfo fi = value.GetType().GetField(value.ToString());

                if (fi != null)
                {
                    var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(
                        typeof(DescriptionAttribute), false);

                    return ((attributes.Length > 0) && !String.IsNullOrEmpty(attributes[0].Description))
                        ? attributes[0].Description : value.ToString();
                }
            }

            return String.Empty;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
