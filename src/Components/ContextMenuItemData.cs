using System;

namespace galsaRen
{
    /// <summary>
    /// Pairs a context menu label with a callback that returns an ItemData.
    /// </summary>
    public class ContextMenuItemData
    {
        public ContextMenuItemData(string header, Func<ItemData> action)
        {
            Header = header;
            Action = action;
        }
        public string Header { get; set; }
        public Func<ItemData> Action { get; set; }
    }
}
