/*
 * Opens the progress window only when the first command-line argument names the registry folder to
 * watch; if no argument is given, or it is empty, the application shuts down at once.
 */
using System;
using System.Linq;
using System.Windows;

namespace BCprogressBar
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string registryFolder = e.Args.Count() > 0 ? e.Args[0] : "";

            if (registryFolder != "")
            {
                MainWindow window = new MainWindow(registryFolder);
                window.Show();
            }
            else
            {
                Application.Current.Shutdown();
            }

        }
    }
}
