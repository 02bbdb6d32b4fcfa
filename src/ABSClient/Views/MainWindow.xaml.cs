/*
 * Code-behind for the main window; InitializeComponent loads its XAML-defined content.
 */
using System.Windows;

namespace ABSClient.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
