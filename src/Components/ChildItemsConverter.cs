using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace galsaRen.Components
{
    /// <summary>
    /// Joins an item's Content and AdditionalItems into the children that the channel tree shows.
    /// </summary>
    class ChildItemsConverter : IMultiValueConverter
    {
        // Content is announced as changed on every poll of a layer: while both collections stay the same,
        // the same children are handed back, so that the tree is not rebuilt each time.
        private readonly ConditionalWeakTable<object, Tuple<object, CompositeCollection>> known = new ConditionalWeakTable<object, Tuple<object, CompositeCollection>>();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable content = values[0] as IEnumerable;
            if (content != null && known.TryGetValue(content, out var last) && last.Item1 == values[1])
            {
                return last.Item2;
            }

            var children = new CompositeCollection();
            foreach (var items in values)
            {
                if (items is IEnumerable collection)
                {
                    children.Add(new CollectionContainer { Collection = collection });
                }
            }
            if (content != null)
            {
                known.AddOrUpdate(content, Tuple.Create(values[1], children));
            }
            return children;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
