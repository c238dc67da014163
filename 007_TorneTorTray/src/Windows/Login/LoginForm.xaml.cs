using System.Windows;
using System.Windows.Controls;
using TorneTor.Tray.Utils;

namespace TorneTor.Tray.Windows.Login;

/// <summary>
/// Interaction logic for LoginForm.xaml.
/// </summary>
public partial class LoginForm : UserControl
{
    public LoginForm()
    {
        this.InitializeComponent();
        // Handling is set up on each DataContext change, not in the constructor, so the WebView
        // follows whichever view model is current.
        this.DataContextChanged += this.OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        WPFUtils.RegisterViewWebViewHandling(this.DataContext, this.WebView);
    }
}
