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
    /// The location browser and the save status come from the XAML; the view model is the tab's
    /// DataContext.
    /// </summary>
    public VisibilitySettingsTab()
    {
        this.InitializeComponent();
    }
}
