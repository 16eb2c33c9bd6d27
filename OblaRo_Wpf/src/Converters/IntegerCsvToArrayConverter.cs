/*
 * Converts between a comma-separated string and an int array in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

public class IntegerCsvToArrayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        if (!(value is string text))
        {
            return null;
        }

        string[] textArray = text.Split(',');
        var integerList = new List<int>();

        foreach (string textValue in textArray)
        {
            // Entries that fail to parse are dropped without error, so "1,x,3" gives [1, 3] and an
            // empty string gives an empty array.
            if (Int32.TryParse(textValue, out int integerValue))
            {
                integerList.Add(integerValue);
            }
        }

        return integerList.ToArray();
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        // Joins without spaces, so a value parsed from "1, 2" comes back as "1,2".
        return (value is int[] array)
            ? String.Join(",", array)
            : null;
    }
}
