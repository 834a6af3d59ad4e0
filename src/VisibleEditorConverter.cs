using galsaRen.Components;
using System;
using System.Windows;
using System.Windows.Data;

namespace galsaRen
{
    public class VisibleEditorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter names a member of the bound value's enum type, e.g. "Flag". An unknown
            // name or a null value throws.
            parameter = Enum.Parse(value.GetType(), (string)parameter);
            // Non-matching editors are Hidden rather than Collapsed, so they keep their layout
            // space.
            return value.Equals(parameter) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
