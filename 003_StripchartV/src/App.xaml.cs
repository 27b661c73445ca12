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
            new MainWindow().Show();
        }
    }
}
