using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TorneTor.Tray.Controls {
  /// <summary>
  /// Interaction logic for DocumentThumbnail.xaml
  /// </summary>
  public partial class DocumentThumbnail : UserControl {
    public DocumentThumbnail() {
      InitializeComponent();
    }

    /// <summary>
    /// The view model loads the tooltip's preview when the tooltip first opens.
    /// </summary>
    private async void OnToolTipOpening(object sender, ToolTipEventArgs e) {
      if (DataContext is IDocumentThumbnailViewModel viewModel) {
        await viewModel.TooltipOpeningAsync(CancellationToken.None);
      }
    }
  }
}
