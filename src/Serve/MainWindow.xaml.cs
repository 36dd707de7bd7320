/*
 * Code-behind of a WPF window that only loads its XAML layout.
 */
using System.Windows;

namespace PalDefender.Management.Serve
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
