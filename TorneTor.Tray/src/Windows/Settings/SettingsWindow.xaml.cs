using System.Windows.Controls;
using TorneTor.Tray.ViewModelBehavior;
using Ninject;

namespace TorneTor.Tray.Windows.Settings;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : View, ISettingsWindow {
  [Inject]
  public SettingsWindow(ISettingsViewModel viewModel, IWindowManager windowManager) : base(windowManager) {
    InitializeComponent();

    // Title, Tabs, SelectedTabIndex and the button commands bind to this view model.
    DataContext = viewModel;
  }

  /// <summary>
  /// Tells the view model which tab the user selected. Selection changes of controls inside a tab
  /// bubble up to here too and are not passed on.
  /// </summary>
  private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e) {
    if (e.OriginalSource == TabControl) {
      (DataContext as SettingsWindowViewModel)?.SelectedTabChangedCommand.Execute(null);
    }
  }
}
