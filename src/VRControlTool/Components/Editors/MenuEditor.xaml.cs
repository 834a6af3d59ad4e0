/*
 * Editor control whose data context is a LorvoVelMenu. Each reset handler writes a default into
 * one menu property and then raises MenuUpdated with that same menu so listeners learn of the
 * change. FreezeMenu sets IsFrozen and selects the sender's text. BaseScales lists unit choices
 * for display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using galsaRen.Models;

namespace galsaRen.Components
{
    /// <summary>
    /// Value is how many of the unit make one metre, and Label is the unit's display name.
    /// </summary>
    public struct BaseScale
    {
        public float Value { get; set; }
        public string Label { get; set; }
    }

    public class SendMenuArgs : EventArgs
    {
        public SendMenuArgs(LorvoVelMenu menu)
        {
            Menu = menu;
        }

        public LorvoVelMenu Menu { get; set; }
    }

    /// <summary>
    /// Interaction logic for MenuEditor.xaml
    /// </summary>
    public partial class MenuEditor : UserControl
    {
        public event EventHandler<SendMenuArgs> MenuUpdated;

        /// <summary>
        /// Static and shared by all editors. Auto uses -1 as a marker, not a factor. Feet is
        /// 3.28084 because one metre is 3.28084 feet, and Miles is 1/1609.34 because a mile is
        /// 1609.34 metres.
        /// </summary>
        public static BaseScale[] BaseScales { get; set; } = new BaseScale[] {
            new BaseScale() { Value = -1, Label = "Auto" },
            new BaseScale() { Value = 1000, Label = "mm" },
            new BaseScale() { Value = 100, Label = "cm" },
            new BaseScale() { Value = 1, Label = "m" },
            new BaseScale() { Value = 0.001f, Label = "km" },

            new BaseScale() { Value = 39.3701f, Label = "Inches" },
            new BaseScale() { Value = 3.28084f, Label = "Feet" },
            new BaseScale() { Value = 1.09361f, Label = "Yards" },
            new BaseScale() { Value = 1 / 1609.34f, Label = "Miles" },
        };

        public MenuEditor()
        {
            InitializeComponent();
        }

        private void FreezeMenu(object sender, RoutedEventArgs e)
        {
            (DataContext as LorvoVelMenu).IsFrozen = true;
            if (sender is TextBox)
            {
                (sender as TextBox).SelectAll();
            }
            else if (sender is TextBoxWithPlaceholder)
            {
                (sender as TextBoxWithPlaceholder).SearchTermTextBox.SelectAll();
            }
        }

        private void ResetPosition(object sender, RoutedEventArgs e)
        {
            ((LorvoVelMenu)DataContext).Position = new float[] { 0, 0, 0 };
            // Raised after the assignment so handlers see the reset value. The null-conditional
            // call skips it when there are no subscribers.
            MenuUpdated?.Invoke(this, new SendMenuArgs((LorvoVelMenu)DataContext));
        }
        private void ResetDirection(object sender, RoutedEventArgs e)
        {
            ((LorvoVelMenu)DataContext).Direction = new float[] { 0, 0, 0 };
            MenuUpdated?.Invoke(this, new SendMenuArgs((LorvoVelMenu)DataContext));
        }
        private void ResetScale(object sender, RoutedEventArgs e)
        {
            ((LorvoVelMenu)DataContext).Scale = 1;
            MenuUpdated?.Invoke(this, new SendMenuArgs((LorvoVelMenu)DataContext));
        }
        private void ResetSpeed(object sender, RoutedEventArgs e)
        {
            ((LorvoVelMenu)DataContext).Speed = 1;
            MenuUpdated?.Invoke(this, new SendMenuArgs((LorvoVelMenu)DataContext));
        }
    }
}
