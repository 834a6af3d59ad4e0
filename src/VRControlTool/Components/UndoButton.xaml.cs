/*
 * Re-raises the routed event handled by OnUndo as its own Undo event, passing this control as the
 * sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace galsaRen.Components
{
    /// <summary>
    /// Interaction logic for UndoButton.xaml
    /// </summary>
    public partial class UndoButton : UserControl
    {
        public event EventHandler<RoutedEventArgs> Undo;

        public UndoButton()
        {
            InitializeComponent();
        }

        private void OnUndo(object sender, RoutedEventArgs e)
        {
            Undo?.Invoke(this, e);
        }
    }
}
