/*
 * Maps a bool to Visibility, inverted whenever any converter parameter is given.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace DaltaNia.Utilities.Converter
{
    sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (parameter != null)
            {
                // Non-bool or null values count as false, so they yield Visible when a parameter
                // is set and Collapsed otherwise.
                var flag = false;
                if (value is bool)
                {
                    flag = (bool)value;
                }
                return flag ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                var flag = false;
                if (value is bool)
                {
                    flag = (bool)value;
                }
                return flag ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Always returns true, whatever Visibility is passed back.
            return true;
        }
    }
}
