using System.Windows;

namespace Yz_ImageEffect
{
    public partial class App : Application
    {
        // MainWindow.Window_Loaded opens the first argument as the image.
        public static string[] CommandLineArgs = new string[0];

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            CommandLineArgs = e.Args;
            new MainWindow().Show();
        }
    }
}
