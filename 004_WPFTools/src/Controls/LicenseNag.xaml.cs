using System;
using System.Windows;

namespace WPFTools.Controls
{
    /// <summary>
    /// Tells the user the copy is unlicensed. Continue hides it; Exit raises ShutdownEvent so the
    /// program can close.
    /// </summary>
    public partial class LicenseNag : Window
    {
        public event EventHandler ShutdownEvent;

        public LicenseNag()
        {
            InitializeComponent();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            ShutdownEvent?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancel the closing and just hide the window
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
            if (Owner != null) Owner.Focus();
        }
    }
}
