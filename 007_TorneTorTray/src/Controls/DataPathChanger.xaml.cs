using System.Windows;
using System.Windows.Interop;
using TorneTor.Tray.Common;
using log4net;
using DesktopClient.Common;
using System.Windows.Controls;
using TrayLocalization = DesktopClient.Localization.Tray.Tray;

namespace TorneTor.Tray.Controls {
  /// <summary>
  /// Interaction logic for DataPathChanger.xaml
  /// </summary>
  public partial class DataPathChanger : UserControl{
    public DataPathChanger () {
      // Named elements such as RootPathTextBox stay null until this call loads the XAML.
      InitializeComponent();
    }
  }
}
