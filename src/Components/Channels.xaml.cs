/*
 * Shows a tree of ItemData entries and turns clicks, checkbox toggles, renames, drag-and-drop and
 * context-menu commands into changes on that tree. The parent window learns of changes through
 * four events: ItemSelected, VisibilityChanged, ChannelUpdated and ChannelDoubleClicked. The
 * shared state is SelectedButtons, which holds the Button elements rather than their items.
 * Import, export and grouping read each button's DataContext, and the Background brush marks which
 * buttons are selected. Import and export go through ItemDataUtils. SearchModels fills Models from
 * numbered folders on disk so that ChangeMarkerModel can give a marker's flag one of those model
 * numbers.
 */
using galsaRen.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using galsaRen.Extensions;

namespace galsaRen.Components
{
    /// <summary>
    /// Carries the item for both ItemSelected and ChannelDoubleClicked.
    /// </summary>
    public class SelectedChannelArgs : EventArgs
    {
        public ItemData SelectedItem { get; set; }
    }

    /// <summary>
    /// Carries the menus that ItemDataUtils.GetMenuChildren returns for the toggled item, along
    /// with the checkbox's new state.
    /// </summary>
    public class VisibilityChangedArgs : EventArgs
    {
        public LorvoVelMenu[] UpdatedMenus { get; set; }

        public bool NewVisibility { get; set; }
    }

    /// <summary>
    /// Carries whatever items a handler reports as changed. This can be one removed item, replaced
    /// imported menus, or a marker's parent.
    /// </summary>
    public class ChannelUpdatedArgs : EventArgs
    {
        public ItemData[] UpdatedChannels { get; set; }
    }

    /// <summary>
    /// Interaction logic for Channels.xaml
    /// </summary>
    public partial class Channels : UserControl
    {
        /// <summary>
        /// Notifies when an item has been selected.
        /// </summary>
        public event EventHandler<SelectedChannelArgs> ItemSelected;

        /// <summary>
        /// A private method responsible for raising the <see cref="ItemSelected" /> event.
        /// </summary>
        /// <param name="itemData">Selected item data.</param>
        private void OnItemSelected(ItemData itemData)
        {
            ItemSelected?.Invoke(this, new SelectedChannelArgs() { SelectedItem = itemData });
        }

        /// <summary>
        /// Notifies when the visibility of an item changes.
        /// </summary>
        public event EventHandler<VisibilityChangedArgs> VisibilityChanged;

        /// <summary>
        /// A private method responsible for raising the <see cref="VisibilityChanged" /> event.
        /// </summary>
        private void OnVisibilityChanged(ItemData item, bool newVisibility)
        {
            // The menus are looked up from the toggled item, so listeners get menu objects rather
            // than the tree node that was clicked.
            VisibilityChanged?.Invoke(this, new VisibilityChangedArgs() { UpdatedMenus = ItemDataUtils.GetMenuChildren(item), NewVisibility = newVisibility });
        }

        /// <summary>
        /// Notifies when a child has been added or removed to a channel.
        /// </summary>
        public event EventHandler<ChannelUpdatedArgs> ChannelUpdated;

        /// <summary>
        /// A private method responsible for raising <see cref="ChannelUpdated" /> event.
        /// </summary>
        private void OnChannelUpdated(ItemData[] items)
        {
            ChannelUpdated?.Invoke(this, new ChannelUpdatedArgs() { UpdatedChannels = items });
        }

        /// <summary>
        /// Notifies when a channel got doubleclicked, signaling to prepare the settings for the channel.
        /// </summary>
        public event EventHandler<SelectedChannelArgs> ChannelDoubleClicked;

        /// <summary>
        /// A private method responsible for raising <see cref="ChannelDoubleClicked"/> event.
        /// </summary>
        private void OnChannelDoubleClicked(ItemData item)
        {
            ChannelDoubleClicked?.Invoke(this, new SelectedChannelArgs { SelectedItem = item });
        }

        /// <summary>
        /// The default collection is created once inside the metadata. Every Channels instance that
        /// never assigns Items therefore sees the same collection instance.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            nameof(Items), typeof(ObservableCollection<ItemData>), typeof(Channels), new PropertyMetadata(new ObservableCollection<ItemData>()));

        public ObservableCollection<ItemData> Items
        {
            get { return (ObservableCollection<ItemData>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public static readonly DependencyProperty PrefixesVisibleProperty = DependencyProperty.Register(
            nameof(PrefixesVisible), typeof(bool), typeof(Channels), new PropertyMetadata(true));

        public bool PrefixesVisible
        {
            get { return (bool)GetValue(PrefixesVisibleProperty); }
            set { SetValue(PrefixesVisibleProperty, value); }
        }

        /// <summary>
        /// Same shared-default rule as ItemsProperty. SearchModels replaces the value with a new
        /// collection instead of filling the default one.
        /// </summary>
        public static readonly DependencyProperty ModelsProperty = DependencyProperty.Register(
            nameof(Models), typeof(ObservableCollection<CustomModelEntry>), typeof(Channels),
            new PropertyMetadata(new ObservableCollection<CustomModelEntry>()));

        public ObservableCollection<CustomModelEntry> Models
        {
            get { return (ObservableCollection<CustomModelEntry>)GetValue(ModelsProperty); }
            set { SetValue(ModelsProperty, value); }
        }

        /// <summary>
        /// Selection is tracked by Button, not by ItemData. Clearing it means resetting each
        /// button's Background, and the 8 is only the starting capacity.
        /// </summary>
        public List<Button> SelectedButtons { get; set; }

        public Channels()
        {
            InitializeComponent();
            SelectedButtons = new List<Button>(8);
        }

        /// <summary>
        /// An indeterminate checkbox (IsChecked null) counts as disabled, and the event reports the
        /// state that was just written to the item.
        /// </summary>
        private void Toggle(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var item = checkbox.DataContext as ItemData;
            item.IsEnabled = checkbox.IsChecked.GetValueOrDefault(false);
            OnVisibilityChanged(item, item.IsEnabled);
        }

        private void OpenTreeItem(object sender, RoutedEventArgs e)
        {
            // Climbs two TemplatedParent levels, from the button to its ContentPresenter and then
            // to the TreeViewItem. The casts throw if the item template stops nesting the button
            // this way.
            TreeViewItem parent = (TreeViewItem)((ContentPresenter)((Button)sender).TemplatedParent).TemplatedParent;
            parent.IsExpanded = !parent.IsExpanded;
        }

        /// <summary>
        /// With Ctrl held, a click toggles the button in or out of the selection and raises no
        /// event. A plain click replaces the whole selection with this button and raises
        /// ItemSelected. For example, Ctrl-click A then B gives [A, B]; a plain click on C then
        /// leaves [C] and reports C.
        /// </summary>
        private void SelectItem(object sender, RoutedEventArgs e)
        {
            var selectedBrush = (Brush)TryFindResource("SelectedColour");

            if (IsCtrlPressed())
            {
                var button = (Button)sender;
                if (SelectedButtons.Contains(button))
                {
                    SelectedButtons.Remove(button);
                    button.Background = null;
                }
                else
                {
                    SelectedButtons.Add(button);
                    button.Background = selectedBrush;
                }
            }
            else
            {
                if (SelectedButtons != null)
                {
                    foreach (var btn in SelectedButtons)
                    {
                        btn.Background = null;
                    }
                }
                SelectedButtons.Clear();
                SelectedButtons.Add(sender as Button);
                SelectedButtons[0].Background = selectedBrush;
                // The reported item is the DataContext of the single remaining button, which is
                // null if that context is not an ItemData.
                OnItemSelected(SelectedButtons[0].DataContext as ItemData);
            }
        }

        /// <summary>
        /// Clears only when the event started on the element that owns this handler itself, not
        /// when it bubbled up from an item button. Clicking empty space deselects, but clicking an
        /// item does not.
        /// </summary>
        private void Unselect(object sender, RoutedEventArgs e)
        {
            if (sender == e.OriginalSource)
            {
                ClearSelection();
            }
        }

        private void ClearSelection()
        {
            if (SelectedButtons != null)
            {
                foreach (var button in SelectedButtons)
                {
                    button.Background = null;
                }
                SelectedButtons.Clear();
            }
        }

        private static bool IsCtrlPressed()
        {
            return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        }

        /// <summary>
        /// A right-click goes through the same selection logic, so the context menu acts on the
        /// clicked item. With Ctrl held, it adds to the selection instead. SelectItem never reads
        /// its event args, so null is passed.
        /// </summary>
        private void OnContextMenu(object sender, ContextMenuEventArgs e)
        {
            SelectItem(sender, null);
        }

        private void RemoveItem(object sender, RoutedEventArgs e)
        {
            ItemData item = (sender as FrameworkElement).DataContext as ItemData;
            // The value reported to listeners is whatever item.Remove() returns, not necessarily
            // the removed item itself.
            OnChannelUpdated(new ItemData[] { item.Remove() });
        }

        private void RenameItem(object sender, RoutedEventArgs e)
        {
            // The menu's CommandParameter is expected to be the item's Button. Anything else is
            // ignored.
            Button targetButton = (sender as System.Windows.Controls.MenuItem).CommandParameter as Button;
            if (targetButton != null) ShowRenamingTextBox(targetButton);
        }

        /// <summary>
        /// Enter commits and Escape cancels. Every other key is left for the TextBox to handle as
        /// normal input.
        /// </summary>
        private void RenameBoxKeyDown(object sender, KeyEventArgs e)
        {
            var renameTextBox = sender as TextBox;
            if (e.Key == Key.Enter)
            {
                ApplyRename(renameTextBox);
            }
            else if (e.Key == Key.Escape)
            {
                // Restores the current Header first, so any later apply writes back the unchanged
                // name.
                renameTextBox.Text = (renameTextBox.DataContext as ItemData).Header;
                HideRenamingTextBox(renameTextBox);
            }
        }

        /// <summary>
        /// Writes the typed text straight into Header with no validation, so an empty string
        /// becomes an empty header.
        /// </summary>
        private static void ApplyRename(TextBox textBox)
        {
            (textBox.DataContext as ItemData).Header = textBox.Text;
            HideRenamingTextBox(textBox);
        }

        private static void HideRenamingTextBox(TextBox textBox)
        {
            textBox.Visibility = Visibility.Collapsed;
            // Looks up the sibling named RegularButton in the DockPanel's name scope. This relies
            // on both elements sitting in the same template.
            var button = (textBox.Parent as DockPanel).FindName("RegularButton") as Button;
            button.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Swaps the item's button for its inline editor and selects all the text, so typing
        /// replaces the old name at once.
        /// </summary>
        private void ShowRenamingTextBox(Button button)
        {
            button.Visibility = Visibility.Collapsed;
            var dockPanel = button.Parent as DockPanel;
            var textBox = dockPanel.FindName("RenamingTextBox") as TextBox;
            if (textBox == null)
            {
                Trace.TraceError("Couldn't find the renaming textbox!");
                return;
            }

            textBox.Visibility = Visibility.Visible;
            textBox.Focus();
            textBox.SelectAll();
        }

        /// <summary>
        /// Losing focus also commits, so clicking elsewhere keeps the edit.
        /// </summary>
        private void RenameBoxLostFocus(object sender, RoutedEventArgs e)
        {
            ApplyRename(sender as TextBox);
        }

        /// <summary>
        /// Mouse-down position relative to the window root, written by PreviewDrag and compared in
        /// InitMouseDrag.
        /// </summary>
        private Point startPoint;

        private void PreviewDrag(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// A drag starts only while the left button is down and the pointer has moved at least the
        /// system minimum on either axis. With a minimum of 4 pixels, moving 3 right and 5 down
        /// starts a drag because the vertical distance is enough. Items whose CanBeMoved is false
        /// never start one.
        /// </summary>
        private void InitMouseDrag(object sender, MouseEventArgs e)
        {
            Vector diff = e.GetPosition(null) - startPoint;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (Math.Abs(diff.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) >= SystemParameters.MinimumVerticalDragDistance)
                {
                    var data = (e.OriginalSource as FrameworkElement).DataContext as ItemData;
                    if (!data.CanBeMoved)
                        return;
                    // The format name must match the string MoveItem checks for, or drops are
                    // ignored.
                    DataObject dragData = new DataObject("ItemDataFormat", data);
                    DragDrop.DoDragDrop(e.OriginalSource as DependencyObject, dragData, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Reparents the dragged item under the drop target. A drop is refused when the target is
        /// the item itself, is already its parent, is sterile, or is one of its descendants (which
        /// would create a cycle). Dragged markers are also refused. Moving an item raises no
        /// ChannelUpdated event.
        /// </summary>
        private void MoveItem(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ItemDataFormat"))
            {
                ItemData source = (ItemData)e.Data.GetData("ItemDataFormat");
                ItemData target = (ItemData)(sender as FrameworkElement).DataContext;

                //Prevent dragging items onto themselves
                if (source == target || source.Parent == target || target.IsSterile)
                    return;

                //Nor onto one of their own descendants
                for (ItemData ancestor = target.Parent; ancestor != null; ancestor = ancestor.Parent)
                    if (ancestor == source)
                        return;

                // Markers keep their place even though they may start a drag.
                if (source is MarkerItem)
                    return;

                //Remove the source from the old parent
                source.Parent.Content.Remove(source);

                //Move the item
                source.Parent = target;
                // The item is removed from its old parent's Content before Parent is changed,
                // because the old Parent reference is still needed to find that list.
                target.Content.Add(source);
            }
        }

        /// <summary>
        /// Runs on double-click. Items that are not Useable also expand or collapse, but
        /// ChannelDoubleClicked is raised in both cases.
        /// </summary>
        private void UseItem(object sender, MouseButtonEventArgs e)
        {
            ItemData item = ((Button)sender).DataContext as ItemData;
            if (!item.Useable)
            {
                OpenTreeItem(sender, e);
            }

            OnChannelDoubleClicked(item);
        }

        /// <summary>
        /// Swaps selected menus for the menus with the same LayerIndex from an imported file. For
        /// example, if the selected menus have layers 2 and 7 and the file holds only 2, layer 2 is
        /// replaced in place, layer 7 stays, a message is shown, and ChannelUpdated reports one
        /// menu. A null or empty import returns before the selection is touched.
        /// </summary>
        private void ImportChannels(object sender, RoutedEventArgs e)
        {
            bool layersNotFound = false;
            var items = ItemDataUtils.ImportItems();
            if (items == null || items.Count <= 0)
                return;

            //Each menu item of the selected buttons is looked up by its LayerIndex in the imported items
            //and replaced at its index within its parent. If some layers are not found the user is notified via message box.
            var selectedMenus = SelectedButtons
                                        .Where(btn => btn.DataContext is MenuItem)
                                        .ToList();
            var importedMenus = new List<MenuItem>();

            foreach (var button in selectedMenus)
            {
                var currentMenu = (MenuItem)button.DataContext;
                // Menus with no parent are skipped quietly and do not trigger the not-found
                // message.
                if (currentMenu.Parent == null)
                    continue;
                int currentIndex = currentMenu.Parent.Content.IndexOf(currentMenu);
                var newMenu = items.FindMenuItemByLayerIndex(currentMenu.Menu.LayerIndex);
                if (newMenu == null)
                {
                    layersNotFound = true;
                    continue;
                }
                newMenu.Parent = currentMenu.Parent;
                // The new menu takes the old one's index, so sibling order is kept.
                currentMenu.Parent.Content[currentIndex] = newMenu;
                importedMenus.Add(newMenu);
            }
            // Selection is cleared because the selected buttons still point at the replaced menus.
            ClearSelection();

            var selectedItemData = importedMenus.ToArray();
            OnChannelUpdated(selectedItemData);

            if (layersNotFound)
            {
                MessageBox.Show("Couldn't find some of the selected layers in the JSON file so they have been ignored. Please make sure they are there. Or don't if you don't need them");
            }
        }

        private void ExportChannels(object sender, RoutedEventArgs e)
        {
            // Exports every selected item whatever its type. The sequence is lazy and is only read
            // inside SaveToJson, and an empty selection passes an empty sequence.
            var buttonsContext = SelectedButtons.Select(button => (ItemData)button.DataContext);
            ItemDataUtils.SaveToJson(buttonsContext);
        }

        private void Use(object sender, RoutedEventArgs e)
        {
            ItemData item = (sender as FrameworkElement).DataContext as ItemData;
            OnChannelDoubleClicked(item);
        }

        /// <summary>
        /// Moves all selected items into a new "Group" node appended to the first selected item's
        /// parent. Nothing happens if the selection is empty or any selected item has no parent.
        /// Items from other parents are moved into the group as well.
        /// </summary>
        private void GroupChannels(object sender, RoutedEventArgs e)
        {
            if (SelectedButtons == null || SelectedButtons.Count < 1 || SelectedButtons.Any(btn => ((ItemData)btn.DataContext).Parent == null))
                return;
            ItemData parent = (SelectedButtons[0].DataContext as ItemData).Parent;
            ItemData[] buttonData = SelectedButtons.Select(btn => (ItemData)btn.DataContext).ToArray();
            foreach (var data in buttonData)
            {
                data.Parent.Content.Remove(data);
            }

            ItemData newNullMenuGroup = new ItemData() { Header = "Group", Parent = parent, Content = new ObservableCollection<ItemData>(buttonData) };
            parent.Content.Add(newNullMenuGroup);
        }

        /// <summary>
        /// Context-menu entries carry their own delegate. A non-null result is reported as a
        /// changed channel.
        /// </summary>
        public void DoAction(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement).DataContext as ContextMenuItemData;
            var result = item.Action.Invoke();
            if (result != null)
            {
                OnChannelUpdated(new ItemData[] { result });
            }
        }

        /// <summary>
        /// Lists the marker models under Documents, ClientName, resources, markers, creating that
        /// folder if it is missing. Each folder whose name parses as an integer gives one entry
        /// built from the first .obj file found in it, with Value set to the folder's number. For
        /// example, folder "3" holding "a.obj" gives Name "a.obj" and Value 3. Folders with other
        /// names or without .obj files are skipped.
        /// </summary>
        private void SearchModels(object sender, RoutedEventArgs e)
        {
            string roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + $@"\{StringResources.ClientName}\resources\markers";
            if (!Directory.Exists(roamingPath))
            {
                Directory.CreateDirectory(roamingPath);
            }

            int subdirNumber = 0;
            // subdirNumber is set by the first Where and read by the later Select. This holds
            // because LINQ streams each folder through the whole chain before taking the next one.
            // The query only runs when the collection is built below.
            var modelQuery = Directory.EnumerateDirectories(roamingPath)
                        .Where(subdir => int.TryParse(subdir.Substring(subdir.LastIndexOf('\\') + 1), out subdirNumber))
                        .Select(subdir =>
                         {
                             foreach (string f in Directory.EnumerateFiles(subdir, "*.obj"))
                             {
                                 if (f != null) return f;
                             }
                             return null;

                         })
                        .Where(n => n != null)
                        .Select((filename) => new CustomModelEntry() { Name = filename.Substring(filename.LastIndexOf('\\') + 1), Value = subdirNumber })
                        .Where(entry => entry != null);
            Models = new ObservableCollection<CustomModelEntry>(modelQuery);
        }

        /// <summary>
        /// Sets the model number on the flag in the marker's parent menu whose Index matches the
        /// marker's flag, then reports the marker's parent. First throws if no flag matches.
        /// </summary>
        private void ChangeMarkerModel(object sender, RoutedEventArgs e)
        {
            var model = (CustomModelEntry)((FrameworkElement)sender).DataContext;
            var buttonContext = (sender as System.Windows.Controls.MenuItem).CommandParameter;
            if (buttonContext is MarkerItem markerItem)
            {
                markerItem.GetParentMenu().Menu.FlagContainer.Flags.First( (Flag flag) => markerItem.Flag.Index == flag.Index).Model = model.Value;
                OnChannelUpdated(new[] { markerItem.Parent });
            }
        }
    }
}
