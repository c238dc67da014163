using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Search
{
  /// <summary>
  /// Interaction logic for ContextBubble.xaml
  /// </summary>
  public partial class ContextBubble : UserControl
  {
    /// <summary>
    /// Builds the control from its markup.
    /// </summary>
    public ContextBubble()
    {
      InitializeComponent();
    }
  }
}
