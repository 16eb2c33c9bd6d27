/*
 * Shows enum values as the text of their DescriptionAttribute when converting to string. It falls
 * back to the value's name when the attribute is missing or empty. Other conversions go to
 * EnumConverter.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.ComponentModel;
   using System.Globalization;
   using System.Reflection;

   public class EnumDescriptionTypeConverter
      : EnumConverter
   {
      #region Public Constructors

      public EnumDescriptionTypeConverter(Type type)
         : base(type)
      {
      }

      #endregion Public Constructors

      #region Public Methods

      public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
      {
         if (destinationType == typeof(string))
         {
            if (value != null)
            {
               // Get the description attribute for the field
               // if there isn't one, just return the ToString() of the enum value.
               var fi = value.GetType().GetField(value.ToString());
               // No field is found when ToString does not name a single member, for example a
               // combined flags value or an undefined number. That case falls through to an empty
               // string.
               if (fi != null)
               {
                  var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                  if (attributes.Length == 0 || string.IsNullOrEmpty(attributes[0].Description))
                  {
                     return value.ToString();
                  }

                  return attributes[0].Description;
               }
            }

            // Reached for null values and for values with no matching field.
            return string.Empty;
         }

         return base.ConvertTo(context, culture, value, destinationType);
      }

      #endregion Public Methods
   }
}
