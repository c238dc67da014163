using System.Windows;
using System.Windows.Controls;
using TorneTor.Tray.Controls;

namespace TorneTor.Tray.Windows.Settings.Tabs;

/// <summary>
/// Interaction logic for VisibilitySettingsTab.xaml
/// </summary>
public partial class VisibilitySettingsTab : TabItem
{
    /// <summary>
    /// The XAML declares no content, so after InitializeComponent this tab is an empty TabItem.
    /// </summary>
    public VisibilitySettingsTab()
    {
        this.InitializeComponent();
    }
}
