using Microsoft.Win32;
using galsaRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace galsaRen
{
    class ItemDataUtils
    {
        /// <summary>
        /// Collects menus depth-first in preorder: a MenuItem's own menu comes before the menus of
        /// its descendants.
        /// </summary>
        public static LorvoVelMenu[] GetMenuChildren(IEnumerable<ItemData> items)
        {
            List<LorvoVelMenu> children = new List<LorvoVelMenu>();
            foreach (ItemData item in items)
            {
                children.AddRange(GetMenuChildren(item));
            }
            return children.ToArray();
        }
        public static LorvoVelMenu[] GetMenuChildren(ItemData item)
        {
            List<LorvoVelMenu> children = new List<LorvoVelMenu>();
            if (item is MenuItem)
            {
                children.Add(((MenuItem)item).Menu);
            }
            if (item.Content != null)
            {
                foreach (ItemData child in item.Content)
                {
                    children.AddRange(GetMenuChildren(child));
                }
            }
            return children.ToArray();

        }

        /// <summary>
        /// Returns null only when the dialog is cancelled. If parsing fails, the user is told and
        /// an empty collection is returned. File read errors are not caught here.
        /// </summary>
        public static ObservableCollection<ItemData> ImportItems()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog { Filter = "JSON File|*.json", Title = "Import " + StringResources.ClientName + " Data", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            ObservableCollection<ItemData> items = new ObservableCollection<ItemData>();
            if (openFileDialog.ShowDialog() == true)
            {
                var jsonString = File.ReadAllText(openFileDialog.FileName);
                try
                {
                    items = JsonSerializer.Deserialize<ObservableCollection<ItemData>>(jsonString);
                }
                catch (JsonException)
                {
                    System.Windows.MessageBox.Show("Could not parse selected file. Please make sure the file structure is correct");
                    Trace.WriteLine("Could not deserialize json data");
                }
            }
            else
            {
                return null;
            }
            return items;
        }

        public static void SaveToJson(IEnumerable<ItemData> items)
        {
            // Serialization happens before the dialog opens, so a serialization error is raised
            // even if the user would have cancelled.
            var jsonString = JsonSerializer.Serialize(items);
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "JSON File|*.json",
                Title = "Export " + StringResources.ClientName + " Data",
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FileName = StringResources.ClientName + "Menu.json"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllText(saveFileDialog.FileName, jsonString);
            }
        }

        /// <summary>
        /// Returns the first match across the roots in order, or null.
        /// </summary>
        public static MenuItem FindMenuItemByLayerIndex(IEnumerable<ItemData> items, int layerIndex)
        {
            foreach (ItemData item in items)
            {
                var result = FindMenuItemByLayerIndex(item, layerIndex);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first: the item itself, then each child in order along with its subtree.
        /// Returns null when no MenuItem has the index.
        /// </summary>
        public static MenuItem FindMenuItemByLayerIndex(ItemData itemData, int layerIndex)
        {
            if (itemData is MenuItem item && item.Menu.LayerIndex == layerIndex)
            {
                return item;
            }
            if (itemData.Content != null)
            {
                foreach (ItemData child in itemData.Content)
                {
                    if (child is MenuItem childItem && childItem.Menu.LayerIndex == layerIndex)
                    {
                        return childItem;
                    }

                    var returnedChildItem = FindMenuItemByLayerIndex(child, layerIndex);
                    if (returnedChildItem != null)
                    {
                        return returnedChildItem;
                    }

                }
            }
            return null;

        }

        /// <summary>
        /// Walks up past non-menu ancestors to the nearest MenuItem. Returns null if the chain ends
        /// without finding one.
        /// </summary>
        public static MenuItem GetParentMenu(ItemData itemData)
        {
            if (itemData.Parent is MenuItem || itemData.Parent == null)
            {
                return itemData.Parent as MenuItem;
            }
            return GetParentMenu(itemData.Parent);
        }
    }

}
