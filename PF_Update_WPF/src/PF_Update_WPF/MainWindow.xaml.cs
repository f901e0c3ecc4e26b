/*
 * Main window that only loads its XAML layout; its data context is assigned by the code that
 * creates it.
 */
using System.Windows;

namespace PF_Update_WPF
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
