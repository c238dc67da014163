using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Login;

/// <summary>
/// Interaction logic for TenantSelectionForm.xaml.
/// </summary>
public partial class TenantSelectionForm : UserControl
{
    /// <summary>
    /// The control holds no logic; it only loads its XAML.
    /// </summary>
    public TenantSelectionForm()
    {
        this.InitializeComponent();
    }
}
