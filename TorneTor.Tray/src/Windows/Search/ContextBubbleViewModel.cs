/*
 * Holds at most one folder or collection registry entry as the search scope, together with the
 * icon that shows its kind. Load checks and sets the scope. UpdateScope wraps Load and reports
 * whether anything changed, so callers can skip needless work. Clearing resets both the scope and
 * the icon. The remove command clears the scope and then asks the search window to refresh its
 * results through the default weak-reference messenger. Because the Scope property is generated,
 * each assignment also raises change notifications for HasScope and Text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Tray.Controls;
using TorneTor.Tray.Extensions;
using TorneTor.Tray.Messaging;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TorneTor.Tray.Windows.Search;

public sealed partial class ContextBubbleViewModel : ObservableObject, IContextBubbleViewModel
{
    public const string CONTEXT_BUBBLE_IMAGE_URI_COLLECTION = "/DesktopClient.Resources.Common;component/SVG/UI/collection.svg";
    public const string CONTEXT_BUBBLE_IMAGE_URI_FOLDER = "/DesktopClient.Resources.Common;component/SVG/UI/folder.svg";

    public string Text =>
        Scope?.FileName;

    public bool HasScope =>
        Scope != null;

    public string UserId =>
        Scope?.UserId;

    /// <summary>
    /// A null or Recents scope returns silently and keeps the current scope. Other types that are
    /// not directory representations throw before any state changes. Setting Scope comes before
    /// choosing the icon, so bound Text and HasScope update even if the switch then throws.
    /// </summary>
    public void Load(RegistryEntry scope)
    {
        if (scope == null || scope.FileType == RegistryType.Recents)
        {
            // No recents are allowed.
            return;
        }

        if (!scope.FileType.IsDirectoryRepresentation())
        {
            throw new ArgumentException($"{scope.FileType} is not a valid scope on {scope.LogName}");
        }

        Scope = scope;
        switch (scope.FileType)
        {
            case RegistryType.Folder:
                ImageSource = CONTEXT_BUBBLE_IMAGE_URI_FOLDER;
                break;

            case RegistryType.Collection:
                ImageSource = CONTEXT_BUBBLE_IMAGE_URI_COLLECTION;
                break;

            default:
                throw new ArgumentException($"Scope can only be set to tenants, collections or folders", nameof(scope));
        }
    }

    /// <summary>
    /// Returns true only when the state changed. With no scope, null gives false. With a scope,
    /// null or Recents clears it and gives true. Passing an entry with the current scope's Id gives
    /// false, and any other directory entry is loaded and gives true.
    /// </summary>
    public bool UpdateScope(RegistryEntry scope)
    {
        if (scope == null || scope.FileType == RegistryType.Recents)
        {
            // No recents are allowed.
            if(HasScope)
            {
                ClearScope();
                return true;
            }

            return false;
        }

        if (!scope.FileType.IsDirectoryRepresentation())
        {
            throw new ArgumentException($"{scope.FileType} is not a valid scope on {scope.LogName}");
        }

        // The match is by Id, so a new instance of the same entry does not reload the scope or its
        // icon.
        if (Scope != null && scope.Id == Scope.Id)
        {
            return false;
        }

        Load(scope);
        return true;
    }

    public void ClearScope()
    {
        Scope = null;
        // Binding.DoNothing makes WPF bindings keep their current target value instead of
        // receiving null.
        ImageSource = Binding.DoNothing;
    }

    public RegistryEntry GetScope() => Scope;

    [ObservableProperty]
    private object _imageSource;

    /// <summary>
    /// The generated Scope property is the only storage behind Text, HasScope, UserId and GetScope.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScope))]
    [NotifyPropertyChangedFor(nameof(Text))]
    private RegistryEntry _scope;

    [RelayCommand(AllowConcurrentExecutions = true)]
    public async Task OnRemoveContextClickAsync(CancellationToken cToken)
    {
        ClearScope();
        // The scope is cleared before the message is sent, so any handler that reads this view
        // model sees no scope.
        await WeakReferenceMessenger.Default.SendAsync<SearchWindowRefreshResults>();
    }

    public void Dispose()
    {
        ClearScope();
    }
}
