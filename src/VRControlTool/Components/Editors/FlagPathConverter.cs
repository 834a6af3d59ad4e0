/*
 * Returns the Flag held at the same index in the given menu's FlagContainer, taking the menu and
 * flag as two bound values; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using galsaRen.Models;

namespace galsaRen.Components
{
    class FlagPathConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If either value is missing or of another type, a new Flag is returned rather than
            // throwing.
            if (!(values[0] is LorvoVelMenu) || !(values[1] is Flag))
            {
                return new Flag();
            }

            LorvoVelMenu menu = (LorvoVelMenu)values[0];
            Flag flag = (Flag)values[1];

            return menu.FlagContainer.Flags[flag.Index];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
