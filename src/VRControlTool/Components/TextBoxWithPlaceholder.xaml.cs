/*
 * Text input control exposing its text and a placeholder hint as dependency properties. Editors
 * reach its inner SearchTermTextBox directly to select its contents.
 */
using System.Windows;
using System.Windows.Controls;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for TextBoxWithPlaceholder.xaml
    /// </summary>
    public partial class TextBoxWithPlaceholder : UserControl
    {
        public TextBoxWithPlaceholder()
        {
            InitializeComponent();
        }

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }
        /// <summary>
        /// When unset, the placeholder falls back to a generic prompt.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register("Placeholder", typeof(string),typeof(TextBoxWithPlaceholder), new PropertyMetadata("Enter value here..."));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        /// <summary>
        /// Registered without metadata, so Text defaults to null and does not bind two-way by
        /// default.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBoxWithPlaceholder));

    }
}
