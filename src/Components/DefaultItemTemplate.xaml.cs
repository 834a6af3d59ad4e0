using System.Windows.Controls;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for DefaultItemTemplate.xaml
    /// </summary>
    public partial class DefaultItemTemplate : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the layout declared in the XAML.
        /// </summary>
        public DefaultItemTemplate()
        {
            InitializeComponent();
        }
    }
}
