/*
 * Reverses the boolean visibility mapping: true collapses the element, while false, null or any
 * non-bool value leaves it Visible, so an unset value shows the element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System;

namespace X3FTester.Converters
{
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value is bool boolValue && boolValue)
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // A two-way binding through this converter throws on write-back.
            throw new NotSupportedException();
        }
    }
}
