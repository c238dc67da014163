using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Search
{
  /// <summary>
  /// Interaction logic for TenantBubble.xaml
  /// </summary>
  public partial class TenantBubble : UserControl
  {
    public TenantBubble()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The view model tells the search window about a tenant the user picked.
    /// </summary>
    private void OnTenantSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      (DataContext as TenantBubbleViewModel)?.TenantSelectionChangedCommand.Execute(null);
    }
  }
}
