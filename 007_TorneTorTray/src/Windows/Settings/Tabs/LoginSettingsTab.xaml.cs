using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using TorneTor.ApiClient;
using TorneTor.ApiClient.Service;
using TorneTor.CloudFileSystem.Service.CfApi;
using TorneTor.CloudFileSystem.Util;
using TorneTor.Extensions;
using TorneTor.Localization;
using TorneTor.Service;
using TorneTor.Tray.AppLogic;
using TorneTor.Tray.Infrastructure;
using TorneTor.Tray.ViewModel;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Tray.Windows.Settings.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net;
using System.Diagnostics.CodeAnalysis;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Utils;
using Ninject;
using TorneTor.Service.IPC;
using TorneTor.Service.Logout;
using TorneTor.Service.Track;
using TorneTor.Service.SignIn;
using TorneTor.Model;
using TorneTor.Service.RemoteConfig;
using TorneTor.Resource;
using TorneTor.Service.Activity;
using TorneTor.Resources;
using TorneTor.CommunicationService.Model;
using TorneTor.Tray.WPF.Factory;
using Ninject.Syntax;
using TorneTor.Service.Info;
using TorneTor.Model.State;
using TorneTor.Resource.Location;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class LoginSettingsTab : TabItem
{
    /// <summary>
    /// View only. Any login state must come from the DataContext, because the code-behind does
    /// nothing but create the XAML.
    /// </summary>
    public LoginSettingsTab()
    {
        InitializeComponent();
    }
}
