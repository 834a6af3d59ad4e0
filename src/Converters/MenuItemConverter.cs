/*
 * Turns a sequence of ContextMenuItemData into WPF menu items whose Click goes to the
 * Components.Channels object passed as the converter parameter. Any other value converts to null,
 * and converting back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace galsaRen.Converters
{
    class MenuItemConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is IEnumerable<ContextMenuItemData> actions)
            {
                // Select is deferred, so new menu items and handler subscriptions are created each
                // time the result is enumerated.
                return actions.Select((i) => {
                    var item = new System.Windows.Controls.MenuItem()
                    {
                        Header = i.Header,
                        DataContext = i
                    };

                    item.Click += ((Components.Channels)parameter).DoAction;

                    return item;
                });
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
