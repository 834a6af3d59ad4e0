using galsaRen.Components;
using galsaRen.Connection;
using galsaRen.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace galsaRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is static, so every window shares it, and it is also the default value of
        /// ItemsProperty. The root's layer index of -1 keeps it apart from the channels, which get
        /// 0 to 4 in the constructor.
        /// </summary>
        private static ObservableCollection<ItemData> defaultItems = new ObservableCollection<ItemData>
        {
            new MenuItem { Header= "Root", Menu = new LorvoVelMenu { LayerIndex = -1 },
                Content = new ObservableCollection<ItemData>
                {
                    new MenuItem(), new MenuItem(), new MenuItem(), new MenuItem(), new MenuItem()
                }
            }
        };

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(ObservableCollection<ItemData>), typeof(MainWindow), new PropertyMetadata(defaultItems));
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register(nameof(Menu), typeof(LorvoVelMenu), typeof(MainWindow), new PropertyMetadata());
        public static readonly DependencyProperty FlagProperty = DependencyProperty.Register(nameof(Flag), typeof(Flag), typeof(MainWindow), new PropertyMetadata());
        public static readonly DependencyProperty FlagItemProperty = DependencyProperty.Register(nameof(FlagItem), typeof(MarkerItem), typeof(MainWindow), new PropertyMetadata());
        public static readonly DependencyProperty VisibleEditorProperty = DependencyProperty.Register(nameof(VisibleEditor), typeof(VisibleEditor), typeof(MainWindow), new PropertyMetadata(VisibleEditor.Menu));
        public static readonly DependencyProperty ConnectedProperty = DependencyProperty.Register(nameof(Connected), typeof(bool), typeof(MainWindow), new PropertyMetadata());
        public static readonly DependencyProperty ScreenshotProperty = DependencyProperty.Register(nameof(Screenshot), typeof(ImageHeader), typeof(MainWindow), new PropertyMetadata());

        public ObservableCollection<ItemData> Items
        {
            get { return (ObservableCollection<ItemData>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }
        public LorvoVelMenu Menu
        {
            get { return (LorvoVelMenu)GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }
        public Flag Flag
        {
            get { return (Flag)GetValue(FlagProperty); }
            set { SetValue(FlagProperty, value); }
        }
        public MarkerItem FlagItem
        {
            get
            {
                return (MarkerItem)GetValue(FlagItemProperty);
            }
            set
            {
                SetValue(FlagItemProperty, value);
            }
        }
        public VisibleEditor VisibleEditor
        {
            get { return (VisibleEditor)GetValue(VisibleEditorProperty); }
            set { SetValue(VisibleEditorProperty, value); }
        }
        public bool Connected
        {
            get { return (bool)GetValue(ConnectedProperty); }
            set { SetValue(ConnectedProperty, value); }
        }
        public ImageHeader Screenshot
        {
            get { return (ImageHeader)GetValue(ScreenshotProperty); }
            set { SetValue(ScreenshotProperty, value); }
        }

        private TcpConnection tcpConnection;
        private Pinger pinger;

        public MainWindow()
        {
            InitializeComponent();
            //Setup channels
            for (short i = 0; i < defaultItems[0].Content.Count; i++)
            {
                defaultItems[0].Content[i].Header = "Channel " + i.ToString();
                ((MenuItem)defaultItems[0].Content[i]).Menu.LayerIndex = i;
            }
            //Init components
            pinger = new Pinger();
            tcpConnection = new TcpConnection();

            //Setup events
            tcpConnection.MenuUpdated += (sender, e) =>
            {
                Dispatcher.InvokeAsync(() => OnMenuUpdated(e.Menu));
            };

            tcpConnection.ConnectionUpdated += (sender, e) =>
            {
                Dispatcher.InvokeAsync(() => OnConnectionUpdated(e));
            };

            tcpConnection.ImageReceived += (sender, e) =>
            {
                Dispatcher.InvokeAsync(() => OnImagesReceived(sender, e));
            };

            // Start runs synchronously on the UI thread, and pinging stops only after Start
            // returns.
            pinger.ClientFound += (sender, e) =>
            {
                tcpConnection.IpAddress = e.Response.IpAddress;
                Dispatcher.Invoke(() =>
                {
                    tcpConnection.Start();
                });
                pinger.StopPinging();
            };

            //Initialize menu data
            Menu = ((MenuItem)defaultItems[0]).Menu;

            DataContext = this;
        }

        /// <summary>
        /// Each image is added under the item found at the event's layer index and parented to it.
        /// The Content notification then makes bindings re-read that item.
        /// </summary>
        private void OnImagesReceived(object sender, ImageReceivedEventArgs e)
        {
            foreach (ImageHeader header in e.ImageHeaders)
            {
                ItemData item = Items[0][e.LayerIndex];
                item.AdditionalItems.Add(new ImageItem(header) { Parent = item });
                //Manually trigger observablecollection content update
                item.OnPropertyChanged("Content");
            }
        }

        private void OnConnectionUpdated(ConnectionUpdatedArgs e)
        {
           
            // The lookup returns null when no channel has this layer index, and the update is then
            // dropped.
            if (Items[0][e.LayerIndex] != null)
            {
                (Items[0][e.LayerIndex] as MenuItem).Menu.IsConnected = e.IsConnected;
            }
        }

        /// <summary>
        /// A frozen channel keeps its local menu and ignores incoming updates. The editor's Menu is
        /// replaced only when it shows the same layer.
        /// </summary>
        private void OnMenuUpdated(LorvoVelMenu menu)
        {
            MenuItem item = Items[0][menu.LayerIndex] as MenuItem;
            if (item.Menu.IsFrozen)
            {
                return;
            }
            item.Menu = menu;
            if (Menu.LayerIndex == menu.LayerIndex)
            {
                Menu = menu;
            }
        }

        private void SendMenuData(object sender, RoutedEventArgs e)
        {
            tcpConnection.SendData(new LorvoVelMenu[] { Menu });
        }
        private void OnItemSelected(object sender, SelectedChannelArgs e)
        {
            if (e.SelectedItem is MenuItem menuItem)
            {
                // The menu is looked up in the tree by layer index, so the editor binds to the
                // first MenuItem in Items with that index.
                Menu = ((MenuItem)Items[0][menuItem.Menu.LayerIndex]).Menu;
                VisibleEditor = VisibleEditor.Menu;

            }
            else if (e.SelectedItem is MarkerItem flagItem)
            {
                FlagItem = flagItem;
                // A marker uses the menu of its nearest enclosing MenuItem, and its flag is
                // matched by index. Flag becomes null if no flag has that index.
                Menu = ItemDataUtils.GetParentMenu(flagItem).Menu;
                Flag = Menu.FlagContainer.Flags.FirstOrDefault(flag => flag.Index == FlagItem.Flag.Index);
                VisibleEditor = VisibleEditor.Flag;
            }
            else if (e.SelectedItem is ImageItem imageItem)
            {
                Screenshot = imageItem.ImageMetadata;
                Menu = ((MenuItem)imageItem.Parent).Menu;
                VisibleEditor = VisibleEditor.Image;

            }
        }
        private void SendVisibilityData(object sender, VisibilityChangedArgs e)
        {
            tcpConnection.SendData(e.UpdatedMenus);
        }
        private void UseItem(object sender, SelectedChannelArgs e)
        {
            // Only a MenuItem returned by OnUse is sent. Any other result, including null, sends
            // nothing.
            if (e.SelectedItem.OnUse() is MenuItem menuItem)
            {
                tcpConnection.SendData(new LorvoVelMenu[] { menuItem.Menu });
            }
        }

        private void GetImages(object sender, RoutedEventArgs e)
        {
            tcpConnection.GetImages();
        }

        private void ExportData(object sender, RoutedEventArgs e)
        {
            ItemDataUtils.SaveToJson(Items);
        }

        private void ImportData(object sender, RoutedEventArgs e)
        {
            var items = ItemDataUtils.ImportItems();
            // A cancelled dialog gives null and an unparsable or empty file gives an empty
            // collection; both leave the current items unchanged. A successful import sends every
            // menu in the new tree.
            if (items != null && items.Count > 0)
            {
                Items = items;
                tcpConnection.SendData(ItemDataUtils.GetMenuChildren(Items));
            }
        }

        private void SendMenuItemData(object sender, ChannelUpdatedArgs e)
        {
            tcpConnection.SendData(e.UpdatedChannels.OfType<MenuItem>().Select(menu => menu.Menu).ToArray());
        }

        private void CloseConnection(object sender, EventArgs e)
        {
            // The TCP work is aborted first, then the pinger's connections are closed.
            tcpConnection.AbortEverything();
            pinger.CloseConnections();
        }

        private void FlagAverage(object sender, RoutedEventArgs e)
        {
            // The sent menu carries only the active layer and a single flag value. Every other
            // field keeps its default.
            var menu = new LorvoVelMenu
            {
                LayerIndex = Menu.ActiveLayer,
                Flags = (uint)Flags.FlagAverage
            };
            tcpConnection.SendDataSingle(menu);
        }

        private void FlagHighlight(object sender, RoutedEventArgs e)
        {
            var menu = new LorvoVelMenu
            {
                LayerIndex = Menu.ActiveLayer,
                Flags = (uint)Flags.FlagHighlight
            };
            tcpConnection.SendDataSingle(menu);
        }

        private void UploadModel(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new()
            {
                Title = "Select a model to upload",
                CheckFileExists = true,
                Multiselect = false,
                Filter = "All Supported Types|*.obj;*.3ds|OBJ|*.obj|3DS Max|*.3ds"
            };

            // A closed or cancelled dialog returns null or false, and both count as no selection.
            if (openFileDialog.ShowDialog().GetValueOrDefault(false))
            {
                tcpConnection.UploadModel(openFileDialog.FileName);
            }
        }

        private void SendMenuItemData(object sender, SendMenuArgs e)
        {
            tcpConnection.SendData(new LorvoVelMenu[] { e.Menu });
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
