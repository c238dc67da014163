/*
 * User control whose code-behind only builds its XAML-defined content through InitializeComponent,
 * adding no logic of its own.
 */
using System.Windows;
using System.Windows.Interop;
using log4net;
using System.Windows.Controls;

namespace TorneTor.Tray.Controls {
  /// <summary>
  /// Interaction logic for DataPathChanger.xaml
  /// </summary>
  public partial class DataPathChanger : UserControl{
    public DataPathChanger () {
      InitializeComponent();
    }
  }
}
