/*
 * Creates the update dialog view, passing the window manager to the base View and binding the
 * update view model as its DataContext.
 */
using TorneTor.Tray.Windows.Dialog;
using Ninject;

namespace TorneTor.Tray.Windows.Update
{
    public partial class UpdateWindow : View, IUpdateWindow
    {
        [Inject]
        public UpdateWindow(IUpdateWindowViewModel viewModel, IWindowManager windowManager) : base(windowManager)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
