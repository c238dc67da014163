/*
 * The login window shell; its XAML bindings resolve against the injected login view model, and the
 * window manager goes to the base View.
 */
using TorneTor.Tray.Windows.Login.Forms;
using Ninject;

namespace TorneTor.Tray.Windows.Login;

/// <summary>
/// Interaction logic for LoginWindow.xaml.
/// </summary>
public partial class LoginWindow : View, ILoginWindow
{
    [Inject]
    public LoginWindow(ILoginViewModel viewModel, IWindowManager windowManager) : base(windowManager)
    {
        this.InitializeComponent();
        // Set after InitializeComponent so the bindings created from the XAML pick up the view
        // model.
        this.DataContext = viewModel;
    }
}
