using galsaRen.Components;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace galsaRen
{

    /// <summary>
    /// JSON reading and writing for this type both go through ItemDataDeserializer.
    /// </summary>
    [JsonConverter(typeof(galsaRen.Converters.ItemDataDeserializer))]
    [System.Serializable]
    public class ItemData : INotifyPropertyChanged
    {
        /// <summary>
        /// The field initializer has already created the template control, so it is never null
        /// here.
        /// </summary>
        public ItemData()
        {
            templateControl.DataContext = this;
        }

        [JsonIgnore]
        public ItemData Parent { get; set; }

        [JsonIgnore]
        public virtual bool CanDisable { get; } = true;
        [JsonIgnore]
        public virtual bool Useable { get; } = true;
        [JsonIgnore]
        public virtual string UseText { get; } = "Use";
        [JsonIgnore]
        public virtual string Prefix { get; }
        [JsonIgnore]
        public virtual string Postfix { get; }
        [JsonIgnore]
        public virtual bool IsSterile { get; }
        [JsonIgnore]
        public virtual bool CanBeMoved { get; } = true;
        [JsonIgnore]
        public virtual ImageSource Icon { get; }
        [JsonIgnore]
        public virtual Visibility Visibility { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        private UserControl templateControl = new DefaultItemTemplate();

        public virtual ObservableCollection<ItemData> Content
        {
            get
            {
                return content;
            }
            // Assigning a collection re-parents every item in it to this one. Items added to the
            // collection later are not re-parented.
            set
            {
                if (value != null)
                {
                    foreach (ItemData item in value)
                    {
                        item.Parent = this;
                    }
                }
                content = value;
                OnPropertyChanged();
            }
        }
        [JsonIgnore]
        public virtual ObservableCollection<ItemData> AdditionalItems
        {
            get
            {
                return additionalItems;
            }
            set
            {
                additionalItems = value;
                OnPropertyChanged();
            }
        }
        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                header = value;
                OnPropertyChanged();
            }
        }
        public virtual List<ContextMenuItemData> Actions { get; set; } = new List<ContextMenuItemData>();
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            // The new state goes to direct children through their own setters, so it reaches every
            // descendant before this item updates itself.
            set
            {
                if (Content != null)
                {
                    foreach (ItemData item in Content)
                    {
                        item.IsEnabled = value;
                        item.UpdateVisibility(value);
                    }
                }
                isEnabled = value;
                UpdateVisibility(value);
                OnPropertyChanged();
            }
        }

        public virtual void UpdateVisibility(bool value)
        {

        }

        //Should be overridden if the item should have custom data context.
        public virtual UserControl TemplateControl
        {
            get
            {
                return templateControl;
            }
        }

        public void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        //When called, if there is additional behaviour, it should be overridden and return the parent item that needs updating or null;
        public virtual ItemData OnUse()
        {
            return null;
        }
        /// <summary>
        /// A negative index returns this item. Any other index searches the subtree for a MenuItem
        /// whose menu has that layer index, and returns null if none does.
        /// </summary>
        public ItemData this[int layerIndex]
        {
            get
            {
                if (layerIndex < 0)
                {
                    return this;
                }
                return ItemDataUtils.FindMenuItemByLayerIndex(this, layerIndex);
            }
            // The setter treats the index as a position in content, not as a layer index. Negative
            // values are ignored.
            set
            {
                if (layerIndex < 0)
                {
                    return;
                }
                content[layerIndex] = value;
            }
        }

        //Can be overridden to return true when children are active
        public virtual bool IsActive
        {
            get { return false; }
        }

        /// <summary>
        /// Removes this item from its parent's content and returns the parent so the caller can
        /// refresh it. Parent itself is not cleared, and a root returns null.
        /// </summary>
        public virtual ItemData Remove()
        {
            Parent?.Content?.Remove(this);
            return Parent;
        }

        protected ObservableCollection<ItemData> content = new ObservableCollection<ItemData>();
        private ObservableCollection<ItemData> additionalItems;
        private string header;
        private bool isEnabled = true;
    }

}
