/*
 * Creates the ImageEditor control by loading its markup, with no further logic in its code-behind.
 */
using System.Windows;
using System.Windows.Controls;
using static galsaRen.Extensions.SerializeExtension;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for ImageEditor.xaml
    /// </summary>
    public partial class ImageEditor : UserControl
    {
        public ImageEditor()
        {
            InitializeComponent();
        }
    }
}
