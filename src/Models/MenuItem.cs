/*
 * Tree items built around a LorvoVelMenu. Assigning MenuItem.Menu raises notifications for every
 * property derived from the menu, turns the menu's non-null flags into MarkerItem children and
 * merges them after the stored Content. MarkerItem, OriginItem and ClipPlaneItem jump the camera
 * by writing the parent menu's Position and Direction in OnUse. Adding or removing a flag edits
 * the FlagContainer array and then reassigns Menu to itself, which runs that rebuild. OriginItem
 * and ClipPlaneItem are fixed extras held in AdditionalItems, and ImageItem shows an image header
 * through its own template control.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace galsaRen
{
    [Serializable]
    [JsonConverter(typeof(Converters.ItemDataDeserializer))]
    public class MenuItem : ItemData
    {
        galsaRen.Models.LorvoVelMenu menu;
        public galsaRen.Models.LorvoVelMenu Menu
        {
            get => menu;
            set
            {
                menu = value;
                OnPropertyChanged("ApplicationName");
                OnPropertyChanged("Header");
                OnPropertyChanged("Prefix");
                OnPropertyChanged("Postfix");
                OnPropertyChanged("ControlTemplate");
                OnPropertyChanged("IsActive");

                if(Parent != null)
                {
                    Parent.OnPropertyChanged("Content");
                }

                OnPropertyChanged("Menu");

                // Skips the rebuild when the marker count still matches and no text changed. A new
                // menu has Count 0 and Flags is empty, so the constructor's first assignment
                // returns here.
                if (Flags.Count == menu.FlagContainer.Count && !ShouldUpdateFlags())
                {
                    return;
                }

                // The index i counts only non-null flags. For example, flags with texts "A" and
                // null get the headers "A" and "Flag 2"; a null Text makes the comparison false.
                var flags = menu.FlagContainer.Flags.Where(flag => flag != null).Select((flag, i) => new MarkerItem()
                {
                    Header = flag.Text?.Length > 0 ? flag.Text : "Flag " + (i + 1),
                    Flag = flag,
                    Parent = this
                });

                Flags = new ObservableCollection<MarkerItem>(flags);
                // Keeps every non-marker child in its current order and replaces the old markers
                // with the new ones at the end.
                combinedItems = new ObservableCollection<ItemData>(combinedItems.Where(item => item.GetType() != typeof(MarkerItem)).Concat(Flags));
                OnPropertyChanged("Content");
            }
        }


        public ObservableCollection<MarkerItem> Flags { get; private set; } = new ObservableCollection<MarkerItem>();
        private ObservableCollection<ItemData> combinedItems = new ObservableCollection<ItemData>();

        /// <summary>
        /// Compares texts slot by slot. It is reached only after the counts are equal, so index i
        /// stays within the container's used slots.
        /// </summary>
        bool ShouldUpdateFlags()
        {
            bool shouldUpdate = false;
            for (int i = 0; i < Flags.Count; i++)
            {
                if (Flags[i].Flag.Text != menu.FlagContainer.Flags[i].Text)
                {
                    shouldUpdate = true;
                    break;
                }
            }

            return shouldUpdate;
        }

        public override bool Useable => false;

        public override string Postfix => Menu.ApplicationName;
        public override string Prefix => Menu.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// The setter stores the caller's list in the base class without markers, while the getter
        /// returns that list with Flags appended. A null value leaves the combined list unchanged.
        /// </summary>
        public override ObservableCollection<ItemData> Content
        {
            get => combinedItems;
            set
            {
                if(value != null)
                {
                    combinedItems = new ObservableCollection<ItemData>(value.Concat(Flags));
                }

                base.Content = value;
            }
        }

        /// <summary>
        /// LayerIndex is a short and ActiveLayer an sbyte, so they are compared as numbers; with no
        /// Menu both sides are null and the result is true.
        /// </summary>
        public override bool IsActive => Menu?.LayerIndex == Menu?.ActiveLayer;

        public MenuItem()
        {
            // Field initializers have already created Flags and combinedItems, so the Menu setter
            // can use them here.
            Menu = new galsaRen.Models.LorvoVelMenu();
            Actions.Add(new ContextMenuItemData("Add Flag", AddFlag));
            Actions.Add(new ContextMenuItemData("Make Active Layer", MakeActiveLayer));

            var originItem = new OriginItem { Parent = this };
            var clipPlane = new ClipPlaneItem { Parent = this };

            // Any change on this item is echoed to the clip plane, whose IsEnabled and Postfix
            // read this item's Menu.
            PropertyChanged += delegate
            {
                clipPlane.OnPropertyChanged("IsEnabled");
                clipPlane.OnPropertyChanged("Postfix");
            };

            AdditionalItems = new ObservableCollection<ItemData>(new ItemData[] { originItem, clipPlane });
        }

        public override void UpdateVisibility(bool value)
        {
            Menu.LayerVisible = value;
        }

        public ItemData MakeActiveLayer()
        {
            // ActiveLayer is an sbyte, so LayerIndex is narrowed by this cast.
            Menu.ActiveLayer = (sbyte)Menu.LayerIndex;
            return this;
        }

        public ItemData AddFlag()
        {
            // The container has MaxFlags fixed slots, so a full container shows a message and
            // returns null without adding anything.
            if(Menu.FlagContainer.Count >= galsaRen.Models.FlagContainer.MaxFlags)
            {
                System.Windows.MessageBox.Show("Maximum number of flags (" + galsaRen.Models.FlagContainer.MaxFlags + ") is reached");
                return null;
            }

            var flag = new galsaRen.Models.Flag()
            {
                PosX = Menu.Position[0],
                PosY = Menu.Position[1],
                PosZ = Menu.Position[2],
                RotX = Menu.Direction[0],
                RotY = Menu.Direction[1],
                RotZ = Menu.Direction[2],

                HeadPosition = Menu.Position,
                WorldPosition = Menu.Position,
                Index = Menu.FlagContainer.Count,
                Scale = 1.0f,
            };

            // Sets the homogeneous corner of the matrix; UpdateRotation then fills the 3x3 block
            // from RotX, RotY and RotZ.
            flag.Matrix[15] = 1.0f;
            flag.UpdateRotation();
            flag.Index = Menu.FlagContainer.Count;
            // The new flag takes the first free slot. For example, with Count 2 it goes into
            // Flags[2] and Count becomes 3.
            Menu.FlagContainer.Flags[Menu.FlagContainer.Count] = flag;
            ++Menu.FlagContainer.Count;

            // Reassigning the same menu runs the setter. The marker count, 2 in the example, no
            // longer equals Count 3, so the markers are rebuilt.
            Menu = Menu;

            return this;
        }
    }

    [Serializable]
    [JsonConverter(typeof(Converters.ItemDataDeserializer))]
    public class MarkerItem : ItemData
    {
        public Models.Flag Flag { get; set; } = new Models.Flag();

        public override string Prefix => Flag?.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        public override string Postfix => Flag?.Text;

        public override bool IsSterile => true;

        public override System.Windows.Media.ImageSource Icon
        {
            get
            {
                // A new BitmapImage is created on every read of Icon.
                return new System.Windows.Media.Imaging.BitmapImage(
    new Uri("/Resources/flag.png", UriKind.RelativeOrAbsolute));
            }
        }
        public override bool CanDisable => false;
        public override bool CanBeMoved => false;

        public override string UseText => "Jump To";

        public override ItemData Remove()
        {
            if(Parent is MenuItem mi)
            {
                var flagContainer = mi.Menu.FlagContainer;
                bool found = false;

                // Finds the slot whose Index matches, then shifts every later flag down one slot
                // and renumbers it. With Count 3 and Index 1, Flags[2] moves to slot 1 and gets
                // Index 1; slot 2 is then cleared and Count becomes 2.
                for (int i = 0; i < flagContainer.Count; i++)
                {
                    if (!found && flagContainer.Flags[i].Index == Flag.Index)
                    {
                        found = true;
                    }
                    else if (found)
                    {
                        flagContainer.Flags[i - 1] = flagContainer.Flags[i];
                        flagContainer.Flags[i - 1].Index = i - 1;
                    }
                }

                flagContainer.Flags[flagContainer.Count - 1] = null;
                --flagContainer.Count;
                // Reassigning Menu makes the parent rebuild its markers from the compacted
                // container.
                mi.Menu = mi.Menu;
            }

            return base.Remove();
        }

        public override ItemData OnUse()
        {
            if(Parent is MenuItem mi)
            {
                // Copies the flag's position and angles into new arrays that the menu then holds.
                mi.Menu.Position = new float[] {
                    Flag.PosX, Flag.PosY, Flag.PosZ,
                };
                mi.Menu.Direction = new float[]
                {
                    Flag.RotX, Flag.RotY, Flag.RotZ
                };

                return mi;
            }

            return null;
        }
    }

    public class OriginItem : ItemData
    {
        public override bool IsSterile => true;
        public override bool CanDisable => false;
        public override bool CanBeMoved => false;

        public string Header { get; } = "Origin";

        public override System.Windows.Media.ImageSource Icon
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(
    new Uri("/Resources/crosshair.png", UriKind.RelativeOrAbsolute));
            }
        }

        public override string UseText => "Jump To";

        public override ItemData OnUse()
        {
            if(Parent is MenuItem mi)
            {
                mi.Menu.Position = new float[3];
                mi.Menu.Direction = new float[3];
                return mi;
            }

            return null;
        }
    }

    public class ClipPlaneItem : ItemData
    {
        public override bool IsSterile => true;
        public override bool CanDisable => false;
        public override bool CanBeMoved => false;

        public string Header { get; } = "Clip Plane";

        public override System.Windows.Media.ImageSource Icon
        {
            get
            {
                return new System.Windows.Media.Imaging.BitmapImage(
    new Uri("/Resources/clipping_plane.png", UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Casts Parent directly, so this item needs a MenuItem parent whenever Postfix is read.
        /// </summary>
        public override string Postfix => string.Format("{0}, {1}, {2}", ((MenuItem)Parent).Menu.ClipPlaneInfo.Position[0], ((MenuItem)Parent).Menu.ClipPlaneInfo.Position[1], ((MenuItem)Parent).Menu.ClipPlaneInfo.Position[2]);

        public override string UseText => "Go To";

        public bool IsEnabled
        {
            get
            {
                if (Parent is MenuItem mi)
                {
                    // A LayerIndex of -1 forces false whatever ClipPlane holds.
                    if (mi.Menu.LayerIndex == -1)
                    {
                        return false;
                    }

                    return mi.Menu.ClipPlane;
                }
                return false;
            }

            set
            {
                // The assigned value is discarded; the setter only raises the notification so
                // bindings read the getter again.
                OnPropertyChanged("IsEnabled");
            }
        }

        public override ItemData OnUse()
        {
            if(Parent is MenuItem mi)
            {
                // Assigns the ClipPlaneInfo arrays themselves rather than copies.
                mi.Menu.Position = mi.Menu.ClipPlaneInfo.Position;
                mi.Menu.Direction = mi.Menu.ClipPlaneInfo.Direction;
                return mi;
            }

            return null;
        }
    }

    public class ImageItem : ItemData
    {
        public override bool IsSterile => true;
        public override bool CanDisable => false;
        public override bool CanBeMoved => false;
        public string Header => ImageMetadata?.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss");
        public string ImageUri { get; set; }
        public galsaRen.Connection.ImageHeader ImageMetadata { get; set; }

        Components.ImageItemTemplate imageTemplate = new Components.ImageItemTemplate();
        public override System.Windows.Controls.UserControl TemplateControl => imageTemplate;

        /// <summary>
        /// Metadata is dereferenced at once, so it must not be null; the template uses this item as
        /// its data context.
        /// </summary>
        public ImageItem(galsaRen.Connection.ImageHeader metadata)
        {
            ImageMetadata = metadata;
            ImageUri = ImageMetadata.ImageUri;
            imageTemplate.DataContext = this;
        }
    }
}
