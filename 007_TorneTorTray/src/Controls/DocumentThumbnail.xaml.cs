using System.Windows;
using System.Windows.Controls;

namespace TorneTor.Tray.Controls {
  /// <summary>
  /// Interaction logic for DocumentThumbnail.xaml
  /// </summary>
  public partial class DocumentThumbnail : UserControl {
    public DocumentThumbnail() {
      // The XAML holds only an empty Grid, so nothing visible renders.
      InitializeComponent();
    }
  }
}
