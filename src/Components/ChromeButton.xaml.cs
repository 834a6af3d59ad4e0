/*
 * Defines a user control exposing an ImageSource and a Colour brush as dependency properties, so
 * its markup and callers can bind to them; the code-behind only registers these properties and
 * loads the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for ChromeButton.xaml
    /// </summary>
    public partial class ChromeButton : UserControl
    {
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            nameof(ImageSource), typeof(ImageSource), typeof(ChromeButton), new PropertyMetadata());

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// Colour has no default value, so it stays null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ColourProperty = DependencyProperty.Register(
            nameof(Colour), typeof(Brush), typeof(ChromeButton), new PropertyMetadata());

        public Brush Colour
        {
            get { return (Brush)GetValue(ColourProperty); }
            set { SetValue(ColourProperty, value); }
        }

        public ChromeButton()
        {
            InitializeComponent();
        }
    }
}
