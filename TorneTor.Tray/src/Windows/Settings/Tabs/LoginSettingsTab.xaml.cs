/*
 * Code-behind for the login settings tab: a TabItem that only builds its XAML-declared content in
 * the constructor, with no event handlers, fields or behavior of its own.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using TorneTor.Localization;
using TorneTor.Service;
using TorneTor.Tray.Windows.Settings.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net;
using System.Diagnostics.CodeAnalysis;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Utils;
using Ninject;
using TorneTor.Model;
using TorneTor.Resource;
using TorneTor.Service.Activity;
using TorneTor.Resources;
using TorneTor.CommunicationService.Model;
using Ninject.Syntax;
using TorneTor.Resource.Location;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class LoginSettingsTab : TabItem
{
    public LoginSettingsTab()
    {
        InitializeComponent();
    }
}
