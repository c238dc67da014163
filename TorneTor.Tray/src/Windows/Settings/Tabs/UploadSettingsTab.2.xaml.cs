/*
 * Code-behind for the upload settings tab, whose constructor only builds the layout defined in
 * XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Utils;
using TorneTor.Utils;

namespace TorneTor.Tray.Windows.Settings.Tabs;

/// <summary>
/// Interaction logic for UploadSettingsTab.xaml
/// </summary>
public partial class UploadSettingsTab : TabItem
{
    public UploadSettingsTab()
    {
        this.InitializeComponent();
    }
}
