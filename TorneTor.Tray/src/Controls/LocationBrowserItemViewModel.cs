/*
 * One node of a lazily loaded location tree (tenant, collection or folder) with a tri-state
 * checkbox, a name filter and change tracking. A Load* method fills the node from remote data and
 * fixes its node type. Expanding the node, or checking an unloaded tenant, fetches its children
 * through the item factory; each child then takes this node as parent and computes its initial
 * checked state. Checking a node pushes the value down to every loaded descendant and recalculates
 * each ancestor as all checked, none checked or mixed (null). HasAnyChange and ToChange walk the
 * same tree to report differences from the initial states.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model;
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Tenant;
using TorneTor.Resource.Location;
using TorneTor.Service;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using log4net;

namespace TorneTor.Tray.Controls
{
    public partial class LocationBrowserItemViewModel : ObservableObject, ILocationBrowserItemViewModel, IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(LocationBrowserItemViewModel));

        [ObservableProperty] private string _name;
        [ObservableProperty] private string _id;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsExpanderVisible))]
        private bool _hasChildren;
        [ObservableProperty]
        private ObservableCollection<LocationBrowserItemViewModel> _children = new ObservableCollection<LocationBrowserItemViewModel>();
        [ObservableProperty] private string _collectionId;
        [ObservableProperty] private string _folderId;
        [ObservableProperty] private bool _shared;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsExpanderVisible))]
        private bool _isLoadingChildren;
        [ObservableProperty] private bool _isExpanded;
        [ObservableProperty] private LocationBrowserItemViewModel _parent;
        [ObservableProperty] private bool _isMatchingFilter = true;
        [ObservableProperty] private LocationBrowserMode _mode;

        /// <summary>
        /// Set only by LoadAsFolder, LoadAsCollection or LoadAsTenant; Image and LoadChildrenAsync
        /// handle just Folder, Collection and TENANT and throw for any other value.
        /// </summary>
        private RegistryType _nodeType;
        private readonly ILocationBrowserItemFactory _itemFactory;
        private readonly IConnectivityTracker _connectivityTracker;
        /// <summary>
        /// Set only after a successful load; it stays false after cancellation or failure, so the
        /// next expand or tenant check tries again.
        /// </summary>
        private bool _hasLoadedChildren;
        /// <summary>
        /// True while SetChecked assigns IsChecked: the setter then keeps null as given and neither
        /// pushes the value to children nor asks the parent to recalculate.
        /// </summary>
        private bool _suppressCheckStatePropagation;
        private LocationBrowserSettings _browserSettings;
        private bool? _isChecked;
        /// <summary>
        /// Baseline from LoadInitialCheckedState or SetInitialChecked; HasChanged compares
        /// IsChecked against it.
        /// </summary>
        private bool? _initialCheckedState;

        private CancellationToken Token => _cancellationTokenSource.Token;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public LocationBrowserItemViewModel(ILocationBrowserItemFactory itemFactory, IConnectivityTracker connectivityTracker)
        {
            _itemFactory = itemFactory;
            _connectivityTracker = connectivityTracker;
        }

        public string Image
        {
            get
            {
                return _nodeType switch
                {
                    RegistryType.Folder     => "/DesktopClient.Resources.Common;component/SVG/UI/folder.svg",
                    RegistryType.Collection => "/DesktopClient.Resources.Common;component/SVG/UI/collection.svg",
                    RegistryType.TENANT       => "/DesktopClient.Resources.Common;component/SVG/UI/home.svg",
                    _ => throw new ArgumentException($"Node of type {_nodeType} not supported"),
                };
            }
        }

        public string ImageSelected => Image;
        public string UserId { get; set; }
        public bool IsExpanderVisible => !IsLoadingChildren && HasChildren;

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                // An assignment not made through SetChecked turns the indeterminate null into
                // false, so clicking a mixed box clears the node and its subtree.
                if (!_suppressCheckStatePropagation)
                {
                    value ??= false;
                }

                if (_isChecked == value)
                {
                    return;
                }

                SetProperty(ref this._isChecked, value);
                // HasChanged is derived from _isChecked, so its binding must be told as well.
                OnPropertyChanged(nameof(HasChanged));

                if (_suppressCheckStatePropagation)
                {
                    return;
                }

                if (value.HasValue)
                {
                    PropagateCheckedStateToChildren(value);
                }

                // The parent recomputes from its whole child set, e.g. checking one of three
                // unchecked siblings makes the parent null.
                Parent?.RecalculateCheckedStateFromChildren();
            }
        }

        public bool HasChanged => _initialCheckedState != IsChecked;

        [RelayCommand]
        private Task OnTreeViewItemExpandedAsync()
        {
            // Once children are loaded or a load is running, expansion just shows the existing
            // Children.
            if (_hasLoadedChildren || IsLoadingChildren)
            {
                return Task.CompletedTask;
            }

            _logger.Debug($"User requested to fetch sub-locations of {_nodeType} '{Id}' (UserId: '{UserId}' CollectionId: '{CollectionId}' FolderId: '{FolderId}').");

            if (!_connectivityTracker.IsConnectedToBackend)
            {
                // Collapse again so an offline node is not left open with nothing beneath it.
                IsExpanded = false;
                _logger.Debug("Not fetching sub-locations. User is disconnected.");
                return Task.CompletedTask;
            }

            return LoadChildrenAsync(expandAfterLoad: true, cToken: Token);
        }

        [RelayCommand]
        private Task OnCheckBoxStateChangedAsync(bool? value)
        {
            // Only an unloaded tenant with a definite state must fetch its children before the
            // state can be pushed down.
            if (!value.HasValue || _nodeType != RegistryType.TENANT || _hasLoadedChildren)
            {
                return Task.CompletedTask;
            }

            return LoadChildrenAndApplyCheckedStateAsync(value);
        }

        private async Task LoadChildrenAsync(bool expandAfterLoad, CancellationToken cToken)
        {
            IsLoadingChildren = true;

            try
            {
                // A collection node has no FolderId, so the literal "none" is passed in its place.
                string folderId = FolderId ?? "none";
                IList<LocationBrowserItemViewModel> childViewModels = _nodeType switch
                {
                    RegistryType.Collection => await _itemFactory.LoadCollectionOrFolderChildrenAsync(UserId, CollectionId, folderId, _browserSettings, cToken),
                    RegistryType.Folder     => await _itemFactory.LoadCollectionOrFolderChildrenAsync(UserId, CollectionId, folderId, _browserSettings, cToken),
                    RegistryType.TENANT       => await _itemFactory.LoadTopLevelForUserAsync(UserId, _browserSettings, cToken),
                    _ => throw new InvalidOperationException($"Type {_nodeType} is not supported"),
                };

                // Sorted by Name; the collection is replaced as a whole rather than filled item by
                // item.
                Children = new ObservableCollection<LocationBrowserItemViewModel>(childViewModels.OrderBy(o => o.Name));
                foreach (LocationBrowserItemViewModel child in Children)
                {
                    child.Parent = this;
                    // Parent must be set first, because GetInitialCheckedState reads
                    // Parent.IsChecked: an unchecked parent forces the child to false.
                    child.LoadInitialCheckedState();
                }
                // Derive this node's state from the freshly loaded children, e.g. true and false
                // give null; the call also walks up through the ancestors.
                RecalculateCheckedStateFromChildren();
                IsExpanded = expandAfterLoad;
                _hasLoadedChildren = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ExceptionUtils.IsConnectionError(ex))
            {
                // Connection errors mark the tracker as disconnected, so later expands return
                // early until it reports a connection again.
                _logger.Warn($"Failed to fetch sub-locations for {_nodeType} '{Id}' due to connectivity issues.");
                _connectivityTracker.SetDisconnected();
                IsExpanded = false;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to fetch sub-folders for {_nodeType} '{Id}'", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.UnexpectedError));
                IsExpanded = false;
            }
            finally
            {
                IsLoadingChildren = false;
            }
        }

        private async Task LoadChildrenAndApplyCheckedStateAsync(bool? state)
        {
            // When offline or already loading, the state is still applied to whatever children
            // exist.
            if (!_hasLoadedChildren && !IsLoadingChildren && _connectivityTracker.IsConnectedToBackend)
            {
                await LoadChildrenAsync(expandAfterLoad: false, cToken: Token);
            }

            // The loaded children got their own initial states and this node was recalculated from
            // them; the requested state then overrides both, children first and this node last.
            PropagateCheckedStateToChildren(state);
            SetChecked(state);
        }

        public void LoadAsFolder(string userId, LocationBrowserSettings settings, IFolderBaseData data)
        {
            LoadEntityData(userId, settings, data);
            _nodeType = RegistryType.Folder;
            // A null HasSubfolders counts as no children, so no expander is shown.
            HasChildren = data.HasSubfolders ?? false;
            CollectionId = data.Collection;
            FolderId = data.Id;
            Shared = data.Shared;
        }

        public void LoadAsCollection(string userId, LocationBrowserSettings settings, ICollectionBaseData data)
        {
            LoadEntityData(userId, settings, data);
            _nodeType = RegistryType.Collection;
            HasChildren = data.HasFolders;
            CollectionId = data.Id;
            Shared = data.Shared;
        }

        public void LoadAsTenant(string userId, LocationBrowserSettings settings, Tenant data)
        {
            LoadEntityData(userId, settings, data);
            _nodeType = RegistryType.TENANT;
            // A tenant always offers the expander; its actual children are known only after
            // loading.
            HasChildren = true;
        }

        private void LoadEntityData(string userId, LocationBrowserSettings settings, IRemoteLocationData locationData)
        {
            _browserSettings = settings;
            UserId = userId;
            Mode = _browserSettings.Mode;
            Name = FileNameUtils.CleanName(locationData);
            Id = locationData.Id;
        }

        public void LoadInitialCheckedState()
        {
            // Outside MULTI_SELECT both IsChecked and the baseline stay null, so HasChanged stays
            // false.
            if (_browserSettings.Mode != LocationBrowserMode.MULTI_SELECT)
            {
                return;
            }

            bool? initialCheckedState = GetInitialCheckedState();
            _initialCheckedState = initialCheckedState;

            SetChecked(initialCheckedState);
        }

        private bool? GetInitialCheckedState()
        {
            // An unchecked parent overrides the loader; with a checked or mixed parent the loader
            // decides, and without a loader the node starts checked.
            if (Parent is { IsChecked: false })
            {
                return false;
            }

            if (_browserSettings.InitialStateLoader == null)
            {
                return true;
            }

            return _browserSettings.InitialStateLoader.GetState(Id);
        }

        /// <summary>
        /// Children are filtered before the node itself and all of them are visited, so every
        /// descendant's IsMatchingFilter is updated; a node stays visible if its name contains the
        /// text case-insensitively or any descendant matches, e.g. "doc" keeps "Work" visible when
        /// its child "Docs" matches.
        /// </summary>
        public bool ApplyFilter(string searchText)
        {
            var anyChildIsMatchingFilter = false;
            foreach (LocationBrowserItemViewModel child in Children)
            {
                if (child.ApplyFilter(searchText))
                {
                    anyChildIsMatchingFilter = true;
                }
            }

            var selfIsMatchingFilter = Name != null && Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
            IsMatchingFilter = selfIsMatchingFilter || anyChildIsMatchingFilter;
            return IsMatchingFilter;
        }

        public void ClearFilter()
        {
            IsMatchingFilter = true;
            foreach (LocationBrowserItemViewModel child in Children)
            {
                child.ClearFilter();
            }
        }

        public void SetChecked(bool? isChecked, bool propagateState = false)
        {
            // With the default propagateState false only this node's value changes, null included,
            // without touching children or the parent; the flag is reset in finally even if a
            // change handler throws.
            _suppressCheckStatePropagation = !propagateState;
            try
            {
                IsChecked = isChecked;
            }
            finally
            {
                _suppressCheckStatePropagation = false;
            }
        }

        /// <summary>
        /// Also moves the baseline, so HasChanged becomes false; the assignment goes through the
        /// normal setter, so a new value still reaches children and ancestors.
        /// </summary>
        public void SetInitialChecked(bool initialChecked)
        {
            _initialCheckedState = initialChecked;
            IsChecked = initialChecked;
        }

        public bool HasAnyChange()
        {
            if (HasChanged)
            {
                return true;
            }

            // Only loaded children are searched; a subtree never fetched reports no change.
            return Children.Any(child => child.HasAnyChange());
        }

        public LocationStateChange ToChange()
        {
            // Every loaded node is included, changed or not, each carrying its HasChanged flag and
            // the snapshots of its children.
            List<LocationStateChange> childChanges = Children?.Select(o => o.ToChange()).ToList();
            return new LocationStateChange(Id, UserId, _nodeType, IsChecked, HasChanged, childChanges, Name);
        }

        private void RecalculateCheckedStateFromChildren()
        {
            // Leaves and unloaded nodes keep their own value.
            if (Children.Count == 0)
            {
                return;
            }

            bool allChecked = Children.All(c => c.IsChecked == true);
            bool noneChecked = Children.All(c => c.IsChecked == false);

            if (allChecked)
            {
                SetChecked(true);
            }
            else if (noneChecked)
            {
                SetChecked(false);
            }
            else
            {
                SetChecked(null);
            }

            // Each level sets its value through SetChecked, so the walk goes only upward and never
            // back down to siblings.
            Parent?.RecalculateCheckedStateFromChildren();
        }

        private void PropagateCheckedStateToChildren(bool? state)
        {
            foreach (LocationBrowserItemViewModel child in Children)
            {
                child.SetChecked(state);
                child.PropagateCheckedStateToChildren(state);
            }
        }

        public void Dispose()
        {
            // Children are disposed depth-first before this node's own token source is passed to
            // CleanupSource.
            foreach (LocationBrowserItemViewModel child in Children)
            {
                child.Dispose();
            }

            _cancellationTokenSource.CleanupSource();
        }
    }
}
