/*
 * User control for editing a menu's flag, with Menu and Flag as dependency properties and its XAML
 * bound to itself. FreezeMenu sets the menu's IsFrozen and selects all text in the sending input.
 */
using System.Windows;
using System.Windows.Controls;

using galsaRen.Models;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for MarkerEditor.xaml
    /// </summary>
    public partial class MarkerEditor : UserControl
    {
        public MarkerEditor()
        {
            InitializeComponent();
            // Being its own data context, the XAML's bindings resolve against this control's Menu
            // and Flag properties.
            DataContext = this;
        }

        public LorvoVelMenu Menu
        {
            get { return (LorvoVelMenu)GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }
        public static readonly DependencyProperty MenuProperty =
            DependencyProperty.Register("Menu", typeof(LorvoVelMenu), typeof(MarkerEditor));

        public Flag Flag
        {
            get { return (Flag)GetValue(FlagProperty); }
            set { SetValue(FlagProperty, value); }
        }
        public static readonly DependencyProperty FlagProperty =
            DependencyProperty.Register("Flag", typeof(Flag), typeof(MarkerEditor));

        private void FreezeMenu(object sender, RoutedEventArgs e)
        {
            // Menu must be set before this handler runs, or this line throws. Senders other than
            // the two text box types still freeze the menu but get no selection.
            Menu.IsFrozen = true;
            if (sender is TextBox)
            {
                (sender as TextBox).SelectAll();
            }
            else if (sender is TextBoxWithPlaceholder)
            {
                (sender as TextBoxWithPlaceholder).SearchTermTextBox.SelectAll();
            }
        }
    }
}
