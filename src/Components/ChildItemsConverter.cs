using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace galsaRen.Components
{
    /// <summary>
    /// Joins an item's Content and AdditionalItems into the children that the channel tree shows.
    /// </summary>
    class ChildItemsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var children = new CompositeCollection();
            foreach (var items in values)
            {
                if (items is IEnumerable collection)
                {
                    children.Add(new CollectionContainer { Collection = collection });
                }
            }
            return children;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
