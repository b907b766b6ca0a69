/*
 * A two-way value converter that negates boolean values in both directions. Any non-boolean value,
 * including null, passes through unchanged. This lets one bool property drive bindings with
 * opposite meaning.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BrinoLin.WPF.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        return value;
    }
}
