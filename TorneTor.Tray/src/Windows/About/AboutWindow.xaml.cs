/*
 * Code-behind for the about window, which builds the XAML view and binds it to the injected view
 * model.
 */
using TorneTor.Tray.Messaging;
using Ninject;

namespace TorneTor.Tray.Windows.About;

public partial class AboutWindow : View, IAboutWindow
{
	[Inject]
	public AboutWindow(IAboutViewModel viewModel, IWindowManager windowManager) :
		base(windowManager)
	{
		InitializeComponent();
		DataContext = viewModel;
	}
}
