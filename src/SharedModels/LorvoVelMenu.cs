/*
 * Holds one menu's view state in a form that raises WPF change notifications. Only Position,
 * Direction, Scale, Speed, IsFrozen and IsConnected raise PropertyChanged when set; the other
 * auto-properties change silently. MenuItem reads the flag container, layer fields and timestamp
 * from it. JsonIgnore keeps Flags, Magic, IsFrozen and IsConnected out of JSON, and the event
 * field is excluded from serialization through the Serializable attribute.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;


namespace galsaRen.Models
{
    public class ClipPlaneInfo
    {
        public float[] Position { get; set; } = new float[3];
        public float[] Direction { get; set; } = new float[3];
    }

    [Serializable]
    public class LorvoVelMenu : System.ComponentModel.INotifyPropertyChanged
    {
        #region PropertyChangedBoilerplate
        /// <summary>
        /// The field target is needed because NonSerialized applies to fields, not to events.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Variables
        private bool isFrozen;
        private bool isConnected;
        private float[] position = new float[3];
        private float[] direction = new float[3];
        private float scale;
        private float speed;
        #endregion

        #region BackingPropertyVariable
        [MemoryLayout(4)] public float[] Position {
            get => position;
            set { position = value; OnPropertyChanged("Position"); }
        }
        [MemoryLayout(4)] public float[] Direction {
            get => direction;
            set { direction = value; OnPropertyChanged("Direction"); }
        }
        [MemoryLayout(4)] public float Scale { 
            get => scale;
            set { scale = value; OnPropertyChanged("Scale"); }
        }
        [MemoryLayout(4)] public float Speed
        {
            get => speed;
            set { speed = value; OnPropertyChanged("Speed"); }
        }
        [MemoryLayout(16)] public string ApplicationName { get; set; }
        #endregion

        public bool FlyMode { get; set; } = true;
        public bool Laser { get; set; }
        public bool ClipPlane { get; set; }
        public bool AppView { get; set; }

        /// <summary>
        /// Starts at -1; nothing in this class changes it.
        /// </summary>
        public float BaseScale { get; set; } = -1f;

        public short LayerIndex { get; set; }
        public sbyte ActiveLayer { get; set; }


        [JsonIgnore]
        public uint Flags { get; set; }

        public ClipPlaneInfo ClipPlaneInfo { get; set; } = new ClipPlaneInfo();

        public bool LayerVisible { get; set; } = true;

        public Measure Measure { get; set; } = Measure.Off;

        public FlagContainer FlagContainer { get; set; } = new FlagContainer();

        /// <summary>
        /// Set when the object is created; MenuItem.Prefix formats it for display.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// Initialized to MagicBabes, used to check struct has been received properly
        /// </summary>
        [JsonIgnore] 
        public short Magic { get; set; } = MagicBabes;

        /// <summary>
        /// 0xBABE exceeds short.MaxValue, so unchecked lets the cast wrap to a negative short.
        /// </summary>
        public static readonly short MagicBabes = unchecked((short)0xBABE);

        [JsonIgnore]
        public bool IsFrozen
        {
            get
            {
                return isFrozen;
            }
            set
            {
                isFrozen = value;
                OnPropertyChanged("IsFrozen");
            }
        }

        [JsonIgnore]
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

       
    }
}
