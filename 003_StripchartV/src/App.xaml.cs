using System.Windows;

namespace StripchartV
{
    /// <summary>
    /// Interaction logic for App.xaml. There is no StartupUri: MainWindow builds its layout in
    /// code, so it is created and shown here. It reads the command line itself.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // VTextBox writes each key stroke to its source, and a source that notifies is read
            // back: a number field showing the text as typed keeps "1." from becoming "1". Set
            // before the first text box exists.
            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
            new MainWindow().Show();
        }
    }
}
