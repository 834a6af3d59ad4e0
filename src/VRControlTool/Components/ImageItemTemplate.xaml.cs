using System.Windows.Controls;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for ImageItemTemplate.xaml
    /// </summary>
    public partial class ImageItemTemplate : UserControl
    {
        /// <summary>
        /// This control only loads its XAML and holds no state of its own.
        /// </summary>
        public ImageItemTemplate()
        {
            InitializeComponent();
        }
    }
}
