using System.CodeDom.Compiler;
using System.Windows.Controls;
using TorneTor.Localization;
using TorneTor.Model;
using TorneTor.Service.Track;
using TorneTor.Tray.AppLogic;
using TorneTor.Tray.Infrastructure;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows.Settings.Behaviors;
using TorneTor.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject;
using Ninject.Syntax;
using TorneTor.Tray.Utils;
using System.Diagnostics.CodeAnalysis;
using Uploads.Core.Model;
using TorneTor.Resource.Settings;
using Uploads.Core.Infrastructure;
using Uploads.Core.Resource;
using TorneTor.Tray.Mapper;
using static Uploads.Core.Model.SyncMode;
using static TorneTor.Resource.Settings.SettingKeys;

namespace TorneTor.Tray.Windows.Settings.Tabs;

public partial class AdvancedSettingsTab : TabItem
{
    /// <summary>
    /// View only; the code-behind adds no logic beyond creating the XAML.
    /// </summary>
    public AdvancedSettingsTab()
    {
        InitializeComponent();
    }
}
