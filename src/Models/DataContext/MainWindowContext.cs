/*
 * Binding source for the main window: the editor choice, a connection flag that starts true, and
 * an item tree seeded with one MenuItem that holds two plain children.
 */
using System.Collections.ObjectModel;

namespace galsaRen.Models.DataContext
{
    class MainWindowContext
    {
        public VisibleEditor VisibleEditor { get; set; }
        public bool Connected { get; set; } = true;

        public ObservableCollection<ItemData> Items { get; set; } = new ObservableCollection<ItemData>
        {
            new MenuItem
            {
                Header = "Channel 1",
                Content = new ObservableCollection<ItemData>
                {
                    new ItemData { Header = "Hello There" },
                    new ItemData { Header = "Impossible!" }
                }
            }
        };
    }
}
