/*
 * Code-behind for the network settings tab that builds its XAML content and, each time the data
 * context is replaced, passes the new context and the ProxyPassword box to a shared password-box
 * helper.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using TorneTor.Service.Activity;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Model;
using TorneTor.Tray.Windows.Settings.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject.Syntax;
using TorneTor.Tray.Utils;
using System.Diagnostics.CodeAnalysis;
using TorneTor.Localization;
using TorneTor.Resource.Settings;
using TorneTor.Resource;
using TorneTor.Utils;
using static TorneTor.Resource.Settings.SettingKeys;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class NetworkSettingsTab : TabItem
{
    public NetworkSettingsTab()
    {
        InitializeComponent();
        // Subscribing here makes the helper run for every DataContext assignment after
        // construction, not just once, so a replaced view model is wired to the password box
        // again.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        WPFUtils.RegisterViewPasswordBoxHandling(DataContext, ProxyPassword);
    }
}
