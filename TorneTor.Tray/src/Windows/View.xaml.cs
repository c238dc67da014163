/*
 * Base WPF window that lets a view model drive its own window without holding a reference to it.
 * When the DataContext changes, the window subscribes to the request events of whichever behavior
 * interfaces the new view model implements and answers them with Show, ShowDialog, Hide, Close,
 * focus, activation or a window handle. Showing registers the window with the shared window
 * manager, while hiding and closing unregister it. Once a close goes through, the view model is
 * disposed and later show, hide and close requests are dropped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using TorneTor.Tray.ViewEventReceivers;
using TorneTor.Tray.ViewModelBehavior;
using Ninject;

namespace TorneTor.Tray.Windows;

public class View : Window, IView
{
    private readonly IWindowManager _windowManager;
    /// <summary>
    /// Set only after a Closing event finishes without being cancelled; never reset.
    /// </summary>
    private bool                    _isClosing;
    private IViewClosingEventReceiver? _closingEventReceiver;
    
    /// <summary>
    /// Null when no DataContext is set or it does not implement IViewModel; in that case nothing is
    /// disposed on close.
    /// </summary>
    public IViewModel? ViewModel => DataContext as IViewModel;
    
    /// <summary>
    /// Handlers are attached in the constructor so a DataContext assigned later, by code or
    /// binding, is already seen.
    /// </summary>
    [Inject]
    public View(IWindowManager windowManager)
    {
        _windowManager = windowManager;
        DataContextChanged += OnDataContextChanged;
        Closing += OnWindowClosing;
    }
    
    /// <summary>
    /// Each interface is tested separately, so a view model implementing several gets every
    /// matching handler; a null DataContext just returns.
    /// </summary>
    protected virtual void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var newViewModel = e.NewValue;
        
        if(newViewModel == null)
            return;
        
        if(newViewModel is ICloseableViewBehavior closeableViewModelBehavior)
            closeableViewModelBehavior.RequestClose += OnRequestClose;
        if(newViewModel is IShowableViewBehavior showableViewModelBehavior)
            showableViewModelBehavior.RequestShow += OnRequestShow;
        if(newViewModel is IHideableViewBehavior hideableViewBehavior)
            hideableViewBehavior.RequestHide += OnRequestHide;
        if(newViewModel is IFocusViewBehavior focusViewBehavior)
            focusViewBehavior.RequestFocus += OnRequestFocus;
        if(newViewModel is IBringIntoViewBehavior bringIntoViewBehavior)
            bringIntoViewBehavior.RequestBringIntoView += OnRequestBringIntoView;
        if(newViewModel is IViewClosingEventReceiver viewClosingEventReceiver)
            _closingEventReceiver = viewClosingEventReceiver;
        if(newViewModel is IForegroundViewBehavior foregroundViewBehavior)
            foregroundViewBehavior.RequestForegroundWindow += OnRequestForeground;
        if(newViewModel is IHwndInteractionBehavior hwndInteractionBehavior)
            hwndInteractionBehavior.HarvestHwnd += OnHwndHarvest;
        if(newViewModel is IShowableDialogViewBehavior showableDialogViewBehavior)
            showableDialogViewBehavior.RequestShowDialog += OnRequestShowDialog;
        if(newViewModel is IDialogResultViewBehavior dialogResultViewBehavior)
            dialogResultViewBehavior.SetDialogResult += OnSetDialogResult;
    }

    private void OnRequestClose()
    {
        // After a close has gone through, the window cannot be shown or closed again, so requests
        // are ignored.
        if(_isClosing)
            return;
        
        _windowManager.UnregisterVisible(this);
        Close();
    }
    
    private void OnRequestShow()
    {
        if(_isClosing)
            return;
        
        _windowManager.RegisterVisible(this);
        Show();
    }

    private bool? OnRequestShowDialog()
    {
        // A dialog request during closing reports false instead of null.
        if (_isClosing) return false;
        
        _windowManager.RegisterVisible(this);
        // ShowDialog blocks until the window closes and returns its DialogResult.
        return ShowDialog();
    }

    private void OnSetDialogResult(bool dialogResult)
    {
        // Setting DialogResult on a dialog closes it, which runs OnWindowClosing.
        DialogResult = dialogResult;
    }
    
    private void OnRequestHide()
    {
        if(_isClosing)
            return;
        
        _windowManager.UnregisterVisible(this);
        Hide();
    }

    private void OnRequestFocus()
    {
        Focus();
    }

    private void OnRequestBringIntoView()
    {
        BringIntoView();
    }

    private void OnRequestForeground()
    {
        Activate();
    }
    
    private nint OnHwndHarvest()
    {
        // EnsureHandle creates the native window handle if the window has not been shown yet, so a
        // view model can obtain it before showing.
        return new WindowInteropHelper(this).EnsureHandle();
    }

    private void OnWindowClosing(object sender, CancelEventArgs args)
    {
        // The receiver runs first and may set Cancel; a cancelled close leaves the flag unset and
        // the view model alive.
        _closingEventReceiver?.OnViewClosing(sender, args);
        
        if(args.Cancel)
            return;
        _isClosing = true;
        
        _windowManager.UnregisterVisible(this);
        ViewModel?.Dispose();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Checks the DataContext directly, so a receiver need not implement IViewModel.
        if (this.DataContext is IViewDeactivatedEventReceiver receiver)
            receiver.OnViewDeactivated(e);
    }
}
