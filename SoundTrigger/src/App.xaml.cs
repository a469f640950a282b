using System.Windows;

namespace SoundTrigger
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Startup is empty. The window comes from StartupUri.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {

        }
    }
}
