using System.Collections.Immutable;
using System.Threading.Tasks;
using TorneTor.Tray.Extensions;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows.About;
using TorneTor.Tray.Windows.Debug;
using TorneTor.Tray.Windows.Dialog;
using TorneTor.Tray.Windows.Login;
using TorneTor.Tray.Windows.Main;
using TorneTor.Tray.Windows.PublicLink;
using TorneTor.Tray.Windows.Search;
using TorneTor.Tray.Windows.Settings;
using TorneTor.Tray.Windows.Update;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Tray.Windows;

/// <summary>
///     Window Factory and Manager that ensures one Window instance of each type is created and activates the created
///     instance if an already open Window is requested.
/// </summary>
internal class WindowManager(IResolutionRoot resolutionRoot)
    

    : IWindowManager,
        IRecipient<ShowLoginWindow>,
        IRecipient<ShowMainWindow>,
        IRecipient<ShowSettingsWindow>,
        IRecipient<ShowSearchWindow>,
        IRecipient<ShowAboutWindow>,
        IRecipient<ShowNotificationWindow>,
        IRecipient<ShowQuestionDialogWindow>,
        IRecipient<ShowInputDialogWindow>,
        IRecipient<ShowKeyConfigDialogWindow>,
        IRecipient<ShowFatalErrorDialogWindow>,
        IRecipient<ShowDataPathWindow>,
        IRecipient<ShowPlaceholderDebugWindow>,
        IRecipient<ShowProgressDialogWindow>,
        IRecipient<ShowReportErrorDialogWindow>,
        IRecipient<ShowLinkCreatorWindow>,
        IRecipient<ShowUpdateWindow>,
        IRecipient<ShowCollectionFolderBrowser>,
        IRecipient<CloseAllVisibleWindows>,
        IRecipient<ShowTenantSelectionDialogWindow>
{
    /// <summary>
    /// Logger shared by every window action below; each open-or-activate decision is written at
    /// debug level.
    /// </summary>
    private readonly ILog _logger = LogManager.GetLogger(typeof(WindowManager));

    /// <summary>
    /// Keyed by the concrete runtime type of each registered view, so a lookup by a base or
    /// interface type finds nothing. An entry is removed as soon as its list becomes empty.
    /// </summary>
    private readonly Dictionary<Type, List<View>> _visibleWindows = new();

    public bool IsWindowVisible<T>() where T : IView
    {
        return _visibleWindows.TryGetValue(typeof(T), out List<View>? list) && list is
        {
            Count: > 0
        };
    }

    /// <summary>
    ///     Returns whether a window of type T is visible where it's ViewModel is of type UniqueViewModel and the
    ///     UniqueViewModelKey is equal to 'viewUniqueKey'.
    ///     
    ///     This requires T to implement IUniqueViewModel.
    /// </summary>
    private bool IsWindowVisible<T>(string viewUniqueKey) where T : IView
    {
        // Only views whose view model implements IUniqueViewModel can match; other views of the
        // same type are ignored even when a window of that type is open.
        return _visibleWindows.TryGetValue(typeof(T), out List<View>? list) && 
               list is { Count: > 0 } && 
               list.Any(view => view.ViewModel is IUniqueViewModel viewModel && viewModel.UniqueViewModelKey == viewUniqueKey);
    }

    private void ActivateOpen<TWindow>()
        where TWindow : IView
    {
        // Nothing is registered for this type, so there is nothing to bring forward.
        if (!_visibleWindows.TryGetValue(typeof(TWindow), out List<View>? list))
        {
            return;
        }

        foreach (var view in list)
        {
            view?.Activate();
        }
    }

    /// <summary>
    ///     Tries to activate an open window of Type T with a matching viewUniqueKey (view.ViewModel.UniqueViewModelKey ==
    ///     viewUniqueKey).
    ///     
    ///     This requires T to implement IUniqueViewModel.
    /// </summary>
    private void ActivateOpen<TWindow>(string viewUniqueKey)
        where TWindow : IView
    {
        // With no match for the key nothing is activated, even if other windows of the same type
        // are open.
        var view = GetOpenUniqueView<TWindow>(viewUniqueKey);
        view?.Activate();
    }

    private View? GetOpenUniqueView<TWindow>(string viewUniqueKey)
        where TWindow : IView
    {
        if (!_visibleWindows.TryGetValue(typeof(TWindow), out List<View>? list))
        {
            return null;
        }

        return list.FirstOrDefault(v => v.ViewModel is IUniqueViewModel vm && vm.UniqueViewModelKey == viewUniqueKey);
    }
    

    /// <summary>
    /// Registers this instance for every IRecipient message it implements. The messenger holds
    /// recipients weakly, so something else must keep this manager alive or the messages stop
    /// arriving.
    /// </summary>
    public void LoadShowNotificationReceivers() => WeakReferenceMessenger.Default.RegisterAll(this);

    public void RegisterVisible(View window)
    {
        Type windowType = window.GetType();

        // The first window of a type creates a one-item list; any later one is appended, so
        // several windows of one type can be tracked at once.
        if (!_visibleWindows.TryAdd(windowType, [window]))
        {
            _visibleWindows[windowType].Add(window);
        }
    }

    public void UnregisterVisible(View window)
    {
        Type windowType = window.GetType();

        if (!_visibleWindows.TryGetValue(windowType, out List<View>? _))
        {
            return;
        }

        // Removing a view that was never registered does nothing.
        _ = _visibleWindows[windowType].Remove(window);

        // Dropping the empty list keeps IsWindowVisible false for this type and lets the next
        // RegisterVisible create a fresh list.
        if (_visibleWindows[windowType].Count == 0)
        {
            _ = _visibleWindows.Remove(windowType);
        }
    }

    /// <summary>
    ///     Some some window actions can be started repeately but only refer to a unique task on which they depend, e.g.:
    ///     - We have a main window that when browsing files can show the files progress. But as the main window can have
    ///     different collections, our file progress window can possibly collide with the wrong collection (different data for
    ///     the progress window). To resolve this, we provide/add a unique key to the ViewModel, associate it with Window 1, by
    ///     checking if we have a window with a ViewModel of this type with the unique key we can activate that window in case
    ///     it's open.
    ///     - If we don't have a open window with the window viewModel of this type we do the action, which should provide a
    ///     ViewModel with this unique key so that it can get activated the next time the window is shown. <br />
    ///     - if we have an open window with the viewModel of this type and unique key we skip the action and do the
    ///     doOnActivate action.
    /// </summary>
    private void UniqueDoOrActivateAndDo<TWindow, TViewModel>(
        string viewUniqueKey,
        Action<TViewModel> doAction,
        Action doOnActivate)
        where TWindow : IView
        where TViewModel : IUniqueViewModel
    {
        if (!IsWindowVisible<TWindow>(viewUniqueKey))
        {
            _logger.Debug($"Performing action on unique window '{typeof(TWindow).Name}' with key '{viewUniqueKey}'");
            // The double cast through object lets an IUniqueViewModel constraint be cast from the
            // view's ViewModel; an unrelated view model throws InvalidCastException here.
            TViewModel viewModel = (TViewModel)(object)ResolverUtils.SafeGet<TWindow>(resolutionRoot).ViewModel;
            doAction(viewModel);
        }
        else
        {
            _logger.Debug($"Activating open window '{typeof(TWindow).Name}' with key '{viewUniqueKey}'");
            // This only brings forward the window whose view model has the same key; windows of
            // the type with other keys stay as they are.
            ActivateOpen<TWindow>(viewUniqueKey);
            doOnActivate();
        }
    }

    /// <summary>
    ///     If we find not open window of the specified type, we just do the action, otherwise we activate the open window.
    /// </summary>
    private void ActivateOrDo<TWindow, TViewModel>(Action<TViewModel> doAction)
        where TWindow : IView
        where TViewModel : IViewModel
    {
        // The check is by window type alone, so a second request while one is open only brings it
        // forward, and doAction never runs. Requests that await a reply use ActivateAndDoOrDo.
        if (!IsWindowVisible<TWindow>())
        {
            _logger.Debug("Performing action on '" + typeof(TWindow).Name + "'");
            TViewModel vm = (TViewModel)ResolverUtils.SafeGet<TWindow>(resolutionRoot).ViewModel;
            doAction(vm);
        }
        else
        {
            _logger.Debug("Activating open window '" + typeof(TWindow).Name + "'");
            ActivateOpen<TWindow>();
        }
    }

    private void ActivateAndDoOrDo<TWindow, TViewModel>(Action<TViewModel> doAction, Action<TViewModel> doOnActivate)
        where TWindow : IView
        where TViewModel : IViewModel
    {
        if (!IsWindowVisible<TWindow>())
        {
            _logger.Debug("Performing action on '" + typeof(TWindow).Name + "'");
            TViewModel vm = (TViewModel)ResolverUtils.SafeGet<TWindow>(resolutionRoot).ViewModel;
            doAction(vm);
        }
        else
        {
            _logger.Debug("Activating open window '" + typeof(TWindow).Name + "'");
            ActivateOpen<TWindow>();
            // When several windows of the type are open, only the first one registered gets the
            // update; all of them are activated.
            doOnActivate((TViewModel)_visibleWindows[typeof(TWindow)][0].ViewModel);
        }
    }

    private Task ActivateOrShowAsync<TWindow>()
        where TWindow : IView
    {
        if (!IsWindowVisible<TWindow>())
        {
            _logger.Debug("Showing window '" + typeof(TWindow).Name + "'");

            // A new window is resolved only when none of this type is visible; the caller gets the
            // ShowAsync task of that new instance.
            return ResolverUtils.SafeGet<TWindow>(resolutionRoot)
                .ViewModel
                .ShowAsync();
        }

        _logger.Debug("Activating open window '" + typeof(TWindow).Name + "'");
        ActivateOpen<TWindow>();
        // For an already open window the caller gets a completed task, not one tied to how long
        // the window stays open.
        return Task.CompletedTask;
    }

    private void GetAndDo<TWindow, TViewModel>(Action<TViewModel> doAction)
        where TWindow : IView
        where TViewModel : IViewModel
    {
        // Always resolves and shows a new instance, so these windows and dialogs can be open
        // several at a time.
        TViewModel vm = (TViewModel)ResolverUtils.SafeGet<TWindow>(resolutionRoot).ViewModel;
        doAction(vm);
    }
    
    private void CloseAllWindows()
    {
        // Both the dictionary and each list are copied before closing, because Close may call
        // UnregisterVisible and change them while they are being enumerated.
        var items = _visibleWindows.ToImmutableArray();
        foreach (var (_, views) in items)
        {
            var viewsImmutable = views.ToImmutableArray();
            foreach (View? view in viewsImmutable)
            {
                view.Close();
            }
        }

        // This also drops any entry left behind by a view that did not unregister itself on close.
        _visibleWindows.Clear();
    }
    
    public void Receive(CloseAllVisibleWindows message)
    {
        CloseAllWindows();
    }

    public void Receive(ShowLoginWindow message)
    {
        ActivateAndDoOrDo<LoginWindow, ILoginViewModel>(viewModel =>
        {
            message.Reply(viewModel.Show(message.Title, message.ReAuthEmail));
        }, _ => message.Reply(new ShowLoginWindowResult(false, null)));
    }

    public void Receive(ShowSettingsWindow message)
    {
        message.Reply(ActivateOrShowAsync<SettingsWindow>());
    }

    public void Receive(ShowPlaceholderDebugWindow message)
    {
        GetAndDo<PlaceholderDebugWindow, IPlaceholderDebugWindowViewModel>(viewModel =>
        {
            // The returned task is not awaited, so the message gets no reply.
            viewModel.ShowAsync(message.PlaceholderPath);
        });
    }

    public void Receive(ShowAboutWindow message)
    {
        // The task is dropped; About has no reply to give.
        ActivateOrShowAsync<AboutWindow>();
    }

    public void Receive(ShowNotificationWindow message)
    {
        GetAndDo<NotificationWindow, INotificationViewModel>(viewModel =>
        {
            message.Reply(viewModel.Show(message.ToSettings()));
        });
    }

    public void Receive(ShowQuestionDialogWindow message)
    {
        GetAndDo<QuestionDialog, IQuestionDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialog(message.ToSettings()));
        });
    }

    public void Receive(ShowInputDialogWindow message)
    {
        GetAndDo<InputDialogWindow, IInputDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialog(message.ToSettings()));
        });
    }

    public void Receive(ShowKeyConfigDialogWindow message)
    {
        GetAndDo<KeyConfigDialogWindow, IKeyConfigDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialog(message.ToSettings()));
        });
    }

    public void Receive(ShowFatalErrorDialogWindow message)
    {
        GetAndDo<FatalErrorDialogWindow, IFatalErrorDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialog(message.ToSettings()));
        });
    }

    public void Receive(ShowDataPathWindow message)
    {
        GetAndDo<DataPathWindow, IDataPathWindowViewModel>(viewModel =>
        {
            // A null dialog result is turned into false.
            message.Reply(viewModel.ShowDialog().GetValueOrDefault());
        });
    }

    public void Receive(ShowReportErrorDialogWindow message)
    {
        ActivateAndDoOrDo<ReportErrorDialogWindow, IReportErrorDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialog(message.Settings));
        }, _ => message.Reply(new ReportErrorDialogResult(false, null, false, false)));
    }

    public void Receive(ShowProgressDialogWindow message)
    {
        GetAndDo<ProgressDialogWindow, IProgressDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.Show(
                message.Title,
                message.ProgressMessage,
                message.MinProgress,
                message.MaxProgress,
                message.Dispatcher
            ));
        });
    }

    public void Receive(ShowSearchWindow message)
    {
        ActivateAndDoOrDo<SearchWindow, ISearchWindowViewModel>(
            viewModel => { viewModel.ShowAsync(message.SearchScope, message.SearchTerm); },
            viewModel => { viewModel.UpdateScopeAsync(message.SearchScope, message.SearchTerm); }
        );
    }

    public void Receive(ShowLinkCreatorWindow message)
    {
        ActivateOrDo<LinkCreatorWindow, ILinkCreatorWindowViewModel>(
            async viewModel => { await viewModel.ShowAsync(message.Entry); }
        );
    }

    public void Receive(ShowUpdateWindow message)
    {
        ActivateAndDoOrDo<UpdateWindow, IUpdateWindowViewModel>(
            viewModel => { message.Reply(viewModel.ShowAsync(message.Update)); },
            _ => { message.Reply((bool?)null); }
        );
    }

    public void Receive(ShowMainWindow message)
    {
        message.Reply(ActivateOrShowAsync<MainWindow>());
    }

    public void Receive(ShowCollectionFolderBrowser message)
    {
        // The user id is the unique key, so there is one folder browser per user. A second request
        // for the same user brings the open one forward and replies Failed at once.
        UniqueDoOrActivateAndDo<CollectionFolderBrowserWindow, ICollectionFolderBrowserViewModel>(
            message.UserId,
            viewModel =>
            {
                message.Reply(viewModel.ShowDialogAsync(
                    message.UserId,
                    message.Entries,
                    message.RestrictedBackendId
                ));
            }, () => { message.Reply(CollectionFolderBrowserResult.Failed); });
    }

    public void Receive(ShowTenantSelectionDialogWindow message)
    {
        ActivateAndDoOrDo<TenantSelectionDialogWindow, ITenantSelectionDialogViewModel>(viewModel =>
        {
            message.Reply(viewModel.ShowDialogAsync(message.Settings));
        }, _ => message.Reply((bool?)null));
    }
}

public static class WindowNotifier
{
    public static TMessage Notify<TMessage>()
        where TMessage : class, new()
    {
        // Builds a parameterless message and returns it, so the caller can read any reply set by a
        // recipient.
        return WeakReferenceMessenger.Default.Send<TMessage>(new TMessage());
    }

    public static Task NotifyAsync<TMessage>()
        where TMessage : CommunityToolkit.Mvvm.Messaging.Messages.RequestMessage<Task>, new()
    {
        // Awaits the Task reply of the request message, for example the ShowAsync task given by
        // the settings or main window.
        return WeakReferenceMessenger.Default.SendAsync<TMessage>();
    }

    public static TMessage Notify<TMessage>(TMessage message)
        where TMessage : class, new()
    {
        // Sends a message the caller has already built and returns the same instance with any
        // reply filled in.
        return WeakReferenceMessenger.Default.Send(message);
    }
}
