using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Search
{
  /// <summary>
  /// Interaction logic for SearchResult.xaml
  /// </summary>
  public partial class SearchResult : UserControl
  {
    /// <summary>
    /// Builds the control from its markup.
    /// </summary>
    public SearchResult()
    {
      InitializeComponent();
    }
  }
}
