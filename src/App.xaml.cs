/*
 * Defines the WPF application class; its startup and exit event handlers have empty bodies and do
 * no work.
 */
using System.Windows;

namespace UploadApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {

        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }


    }
}
