/*
 * Turns a bound boolean into XAML visibility: true gives Visible, while false, null or any value
 * that is not a bool gives Collapsed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace X3FTester.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is bool boolValue && boolValue)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Conversion back to bool is not provided, so only one-way bindings can use this
            // converter.
            throw new NotSupportedException();
        }
    }
}
