/*
 * Hosts the login web view and passes its initialization and navigation events to commands on the
 * data context. If the data context is not a LoginFormViewModel, the events are dropped. Web view
 * handling is registered again each time the data context changes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows.Login.Forms;

namespace TorneTor.Tray.Windows.Login;

/// <summary>
/// Interaction logic for LoginForm.xaml.
/// </summary>
public partial class LoginForm : UserControl
{
    public LoginForm()
    {
        this.InitializeComponent();
        this.DataContextChanged += this.OnDataContextChanged;
    }

    /// <summary>
    /// Runs on every data-context change, including a change to null, so each new context gets the
    /// web view registered with it.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        WPFUtils.RegisterViewWebViewHandling(this.DataContext, this.WebView);
    }

    // The web view's events go to the view model's commands, which read their event args.
    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        (this.DataContext as LoginFormViewModel)?.NavigationStartingCommand.Execute(e);
    }

    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        (this.DataContext as LoginFormViewModel)?.NavigationCompletedCommand.Execute(e);
    }

    private void OnWebViewInitialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        (this.DataContext as LoginFormViewModel)?.WebViewInitializedCommand.Execute(e);
    }
}
