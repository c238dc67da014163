/*
 * Code-behind for a window that only loads its XAML markup.
 */
using System.Windows;

namespace DesktopClient.Tray.Windows
{
    public partial class HiddenShutdownHelperWindow : Window
    {
        public HiddenShutdownHelperWindow()
        {
            InitializeComponent();
        }
    }
}
