using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Search
{
  /// <summary>
  /// Interaction logic for TenantBubble.xaml
  /// </summary>
  public partial class TenantBubble : UserControl
  {
    /// <summary>
    /// Builds the control from its markup.
    /// </summary>
    public TenantBubble()
    {
      InitializeComponent();
    }
  }
}
