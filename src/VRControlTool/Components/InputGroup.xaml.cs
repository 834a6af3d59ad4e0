/*
 * Labelled input wrapper whose label text and label width are dependency properties, so XAML can
 * bind or style them per instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for InputGroup.xaml
    /// </summary>
    public partial class InputGroup : UserControl
    {
        public InputGroup()
        {
            InitializeComponent();
        }

        public GridLength LabelWidth
        {
            get { return (GridLength)GetValue(LabelWidthProperty); }
            set { SetValue(LabelWidthProperty, value); }
        }
        /// <summary>
        /// When not set, the width defaults to a fixed 100 pixels.
        /// </summary>
        public static readonly DependencyProperty LabelWidthProperty =
            DependencyProperty.Register("LabelWidth", typeof(GridLength), typeof(InputGroup), new PropertyMetadata(new GridLength(100)));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
        /// <summary>
        /// No default value is given, so Label stays null until assigned.
        /// </summary>
        public static readonly DependencyProperty LabelProperty=
            DependencyProperty.Register("Label", typeof(string), typeof(InputGroup), new PropertyMetadata());
    }
}
