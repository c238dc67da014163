/*
 * Tells Ninject which concrete class to build for each interface the tray UI requests:
 * notification and tray icons, the window manager, every window and dialog with its view model,
 * and smaller resources and helpers. Five bindings use singleton scope, so all consumers share one
 * instance and whatever state it holds. Every other binding keeps Ninject's default transient
 * scope, so each resolution creates a new object. Nothing is constructed here; Load only records
 * the mappings, and instances are built when something asks the kernel.
 */
using TorneTor.Tray.Controls;
using TorneTor.Tray.Controls.ViewModel;
using TorneTor.Tray.Notification;
using TorneTor.Tray.Resource;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows.About;
using TorneTor.Tray.Windows.Debug;
using TorneTor.Tray.Windows.Dialog;
using TorneTor.Tray.Windows.Login;
using TorneTor.Tray.Windows.Login.Forms.ViewModel;
using TorneTor.Tray.Windows.Main;
using TorneTor.Tray.Windows.PublicLink;
using TorneTor.Tray.Windows.Search;
using TorneTor.Tray.Windows.Settings;
using TorneTor.Tray.Windows.Settings.Tabs;
using TorneTor.Tray.Windows.Tray;
using TorneTor.Tray.Windows.Update;
using Ninject.Modules;

namespace TorneTor.Tray.Windows;

/// <summary>
/// Ninject calls Load when this module is loaded into a kernel; each interface is bound once here,
/// which keeps resolving any of them unambiguous.
/// </summary>
public sealed class UIModule : NinjectModule
{
    public override void Load()
    {
        // These four services are singletons because many windows and view models talk to the same
        // tray icon, notifications and window manager; a second instance would not share their
        // state.
        Bind<IAppNotifications>().To<AppNotifications>().InSingletonScope();
        Bind<ICDNotifyIcon>().To<CDNotifyIcon>().InSingletonScope();
        Bind<ITrayIcon>().To<TrayIcon>().InSingletonScope();
        Bind<IWindowManager>().To<WindowManager>().InSingletonScope();

        // Windows and view models are transient on purpose: View disposes its view model when the
        // window closes, and a closed WPF window cannot be shown again, so every request must get
        // a fresh pair.
        Bind<INotificationWindow>().To<NotificationWindow>();
        Bind<INotificationViewModel>().To<NotificationViewModel>();
        Bind<IQuestionDialogWindow>().To<QuestionDialog>();
        Bind<IQuestionDialogViewModel>().To<QuestionDialogViewModel>();
        Bind<IFatalErrorDialogWindow>().To<FatalErrorDialogWindow>();
        Bind<IFatalErrorDialogViewModel>().To<FatalErrorDialogViewModel>();
        Bind<IInputDialogWindow>().To<InputDialogWindow>();
        Bind<IInputDialogViewModel>().To<InputDialogViewModel>();
        Bind<IKeyConfigDialogWindow>().To<KeyConfigDialogWindow>();
        Bind<IKeyConfigDialogViewModel>().To<KeyConfigDialogViewModel>();
        Bind<IDataPathWindow>().To<DataPathWindow>();
        Bind<IDataPathWindowViewModel>().To<DataPathWindowViewModel>();
        Bind<IProgressDialogWindow>().To<ProgressDialogWindow>();
        Bind<IProgressDialogViewModel>().To<ProgressDialogViewModel>();
        Bind<IReportErrorDialogWindow>().To<ReportErrorDialogWindow>();
        Bind<IReportErrorDialogViewModel>().To<ReportErrorDialogViewModel>();
        Bind<ICollectionFolderBrowserWindow>().To<CollectionFolderBrowserWindow>();
        Bind<ICollectionFolderBrowserViewModel>().To<CollectionFolderBrowserViewModel>();
        Bind<ITenantSelectionDialogWindow>().To<TenantSelectionDialogWindow>();
        Bind<ITenantSelectionDialogViewModel>().To<TenantSelectionDialogViewModel>();
        Bind<IMainWindow>().To<MainWindow>();
        Bind<IMainWindowViewModel>().To<MainWindowViewModel>();
        Bind<ISyncEventListViewModel>().To<SyncEventListViewModel>();
        // Unlike the list view model bound just above, the tracker is a singleton, so every list
        // view model that is resolved receives the same tracker instance.
        Bind<ISyncEventTracker>().To<SyncEventTracker>().InSingletonScope();
        Bind<IMainContextMenuResource>().To<MainContextMenuResource>();
        Bind<IRegistryEntryContextMenuResource>().To<RegistryEntryContextMenuResource>();
        Bind<ILoginWindow>().To<LoginWindow>();
        Bind<ILoginViewModel>().To<LoginWindowViewModel>();
        Bind<IWebViewEventArgsConverter>().To<WebViewEventArgsConverter>();

        // The debug and settings windows follow the same transient window and view model pattern
        // as the dialogs above.
        Bind<IPlaceholderDebugWindow>().To<PlaceholderDebugWindow>();
        Bind<IPlaceholderDebugWindowViewModel>().To<PlaceholderDebugWindowViewModel>();
        Bind<ISettingsWindow>().To<SettingsWindow>();
        Bind<ISettingsViewModel>().To<SettingsWindowViewModel>();
        // The settings tab view models have no interfaces and are requested by their own class;
        // ToSelf registers them explicitly, still transient, so each request builds a new tab view
        // model.
        Bind<VisibilitySettingsTabViewModel>().ToSelf();
        Bind<UploadSettingsTabViewModel>().ToSelf();
        Bind<NetworkSettingsTabViewModel>().ToSelf();
        Bind<LoginSettingsTabViewModel>().ToSelf();
        Bind<AdvancedSettingsTabViewModel>().ToSelf();
        Bind<IUpdateWindow>().To<UpdateWindow>();
        Bind<IUpdateWindowViewModel>().To<UpdateWindowViewModel>();
        Bind<IAboutWindow>().To<AboutWindow>();
        Bind<IAboutViewModel>().To<AboutWindowViewModel>();
        Bind<ISearchWindow>().To<SearchWindow>();
        Bind<ISearchWindowViewModel>().To<SearchWindowViewModel>();
        Bind<IContextBubbleViewModel>().To<ContextBubbleViewModel>();
        Bind<ITenantBubbleViewModel>().To<TenantBubbleViewModel>();
        Bind<ILinkCreatorWindow>().To<LinkCreatorWindow>();
        Bind<ILinkCreatorWindowViewModel>().To<LinkCreatorWindowViewModel>();
        Bind<ISearchResultViewModel>().To<SearchResultViewModel>();

        // Browser items are transient, so the item factory and any other consumer get a separate
        // item view model on every resolution rather than a shared one.
        Bind<ILocationBrowserViewModel>().To<LocationBrowserViewModel>();
        Bind<ILocationBrowserItemViewModel>().To<LocationBrowserItemViewModel>();
        Bind<ILocationBrowserItemFactory>().To<LocationBrowserItemFactory>();
        Bind<IUserTenantSelectionViewModel>().To<UserTenantSelectionViewModel>();
        // Resources and small helpers here are also transient; none of them is cached by the
        // container.
        Bind<IImageResource>().To<ImageResource>();
        Bind<IDocumentThumbnailViewModel>().To<DocumentThumbnailViewModel>();
        Bind<IKeyConfigurationViewModel>().To<KeyConfigurationViewModel>();
        Bind<IKeyConfigurationListViewModel>().To<KeyConfigurationListViewModel>();
        Bind<IFolderBrowserDialogResource>().To<FolderBrowserDialogResource>();
    }
}
