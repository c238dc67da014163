/*
 * Code-behind for the advanced settings tab: a TabItem whose constructor only builds the content
 * declared in its XAML through InitializeComponent and adds no handlers or state of its own.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;
using TorneTor.Localization;
using TorneTor.Model;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows.Settings.Behaviors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject;
using Ninject.Syntax;
using TorneTor.Tray.Utils;
using System.Diagnostics.CodeAnalysis;
using TorneTor.Resource.Settings;
using static TorneTor.Resource.Settings.SettingKeys;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class AdvancedSettingsTab : TabItem
{
    public AdvancedSettingsTab()
    {
        InitializeComponent();
    }
}
