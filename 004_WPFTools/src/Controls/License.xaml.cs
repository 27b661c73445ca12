using System.Windows;
using System.Windows.Media;

namespace WPFTools.Controls
{
    /// <summary>
    /// Keeps the licence state and shows it: "Licensed to" the licensee, or "Unlicensed". Only
    /// SetLicense licenses; there is no key and no trial period.
    /// </summary>
    public partial class License : Window
    {
        public bool isLicensed { get; private set; }

        public License()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Licenses the copy to name and shows it.
        /// </summary>
        public void SetLicense(string name)
        {
            isLicensed = true;
            tbStatus.Text = "Licensed to " + name;
        }

        /// <summary>
        /// Names the product in the title and text and sets the window icon.
        /// </summary>
        public void Init(string appName, ImageSource icon)
        {
            Title = appName + " License";
            tbProduct.Text = appName;
            Icon = icon;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Hide();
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
