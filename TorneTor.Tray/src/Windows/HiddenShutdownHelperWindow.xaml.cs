/*
 * Code-behind for a window whose only logic is loading its markup.
 */
using System.Windows;

namespace TorneTor.Tray.Windows;

public partial class HiddenShutdownHelperWindow : Window
{
    public HiddenShutdownHelperWindow()
    {
        InitializeComponent();
    }
}
