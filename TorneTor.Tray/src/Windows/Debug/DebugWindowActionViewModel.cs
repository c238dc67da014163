using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorneTor.Tray.Windows.Debug
{
    /// <summary>
    /// One action button of the placeholder debug window, offered only while its predicate holds
    /// for the window's current state.
    /// </summary>
    public sealed partial class DebugWindowActionViewModel : ObservableObject
    {
        private readonly Func<PlaceholderDebugWindowViewModel, bool> _availability;

        public string Label { get; }

        public ICommand Command { get; }

        [ObservableProperty]
        private bool _isAvailable;

        public DebugWindowActionViewModel(string label, ICommand command, Func<PlaceholderDebugWindowViewModel, bool> isAvailable)
        {
            Label = label;
            Command = command;
            _availability = isAvailable;
        }

        public void RefreshAvailable(PlaceholderDebugWindowViewModel debugWindow)
        {
            IsAvailable = _availability(debugWindow);
        }
    }
}
