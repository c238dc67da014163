using System.Windows.Controls;

namespace TorneTor.Tray.Windows.Login;

/// <summary>
/// Interaction logic for LoginError.xaml.
/// </summary>
public partial class LoginError : UserControl
{
    /// <summary>
    /// The control has no logic of its own; it only loads its XAML.
    /// </summary>
    public LoginError()
    {
        this.InitializeComponent();
    }
}
