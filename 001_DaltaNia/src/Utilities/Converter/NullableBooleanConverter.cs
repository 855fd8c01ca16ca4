/*
 * Turns a null binding value into false and passes a bool through; ConvertBack returns the value
 * unchanged.
 */
using System;
using Windows.UI.Xaml.Data;

namespace DaltaNia.Utilities.Converter
{
    sealed class NullableBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (value == null)
            {
                return false;
            }

            // Any non-null value must be a bool, since the unboxing cast accepts nothing else.
            return (bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return value;
        }
    }
}
