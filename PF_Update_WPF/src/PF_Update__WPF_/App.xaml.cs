/*
 * Startup handler that builds the main window and a new UpdatePFViewModel, then sets the view
 * model as DataContext before showing the window, so bindings resolve on first display.
 */
using System.Windows;

namespace PF_Update__WPF_
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            PF_Update_WPF.MainWindow mainWindow = new PF_Update_WPF.MainWindow();
            PF_Update_WPF.UpdatePFViewModel _vm = new PF_Update_WPF.UpdatePFViewModel();
            mainWindow.DataContext = _vm;
            mainWindow.Show();
        }
    }
}
