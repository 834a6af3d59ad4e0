/*
 * Lets ItemData sequences and single items call the ItemDataUtils menu lookups as extension
 * methods; each one only forwards its arguments.
 */
using System.Collections.Generic;

namespace galsaRen.Extensions
{
    static class ItemDataExtension
    {
        public static MenuItem FindMenuItemByLayerIndex(this IEnumerable<ItemData> items, int layerIndex) => ItemDataUtils.FindMenuItemByLayerIndex(items, layerIndex);

        public static MenuItem GetParentMenu(this ItemData itemData) => ItemDataUtils.GetParentMenu(itemData);
    }
}
