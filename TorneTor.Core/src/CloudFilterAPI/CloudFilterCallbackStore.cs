using TorneTor.CloudFilterAPI.Callback;
using TorneTor.CloudFilterAPI.Callback.Endpoints;
using TorneTor.Utils;
using Ninject;
using Ninject.Syntax;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

/// <summary>
/// Static, so only one set of callbacks, and one table, can be loaded per process at a time.
/// </summary>
public static class CloudFilterCallbackStore
{
    private static ICloudFilterCallback[] _cfCallbacks = [];
    private static bool _isLoaded = false;

    public static CF_CALLBACK_REGISTRATION[]? CallbackTable { get; private set; } = null;

    /// <summary>
    /// Loads all <see cref="ICloudFilterCallback"/> and calls their method but does not register callbacks.
    /// <para>
    /// Registering the callbacks must be done in the <see cref="TorneTorSyncProvider"/> on connecting to the sync root.
    /// </para>
    /// <para>
    /// On API callbacks coming from there method will be called.
    /// </para>
    /// </summary>
    public static void LoadCallbacks(IResolutionRoot resolutionRoot, string syncRootPath)
    {
        if (_isLoaded)
        {
            throw new InvalidOperationException("Callbacks have already been loaded");
        }
        // Set before the callbacks are created. If a Load throws, the store stays loaded and
        // further loads throw until UnloadCallbacks runs.
        _isLoaded = true;

        // Keep instance here so we can unload them.
        _cfCallbacks = new ICloudFilterCallback[]
        {
            new CloudFilterCallback<FetchDataEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA),
            new CloudFilterCallback<FetchPlaceholdersEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS),
            new CloudFilterCallback<CancelFetchPlaceholdersEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS),
            new CloudFilterCallback<RenamePlaceholdersEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME),
            new CloudFilterCallback<DeletePlaceholdersEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE),
            new CloudFilterCallback<CancelFetchDataEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA),
            new CloudFilterCallback<OpenPlaceholderEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION),
            new CloudFilterCallback<ClosePlaceholderEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION),
            new CloudFilterCallback<DehydratePlaceholderEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE),
            new CloudFilterCallback<DehydrateCompletionPlaceholderEndpoint>(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION)
        };

        foreach (var callback in _cfCallbacks)
        {
            // Every callback is loaded with the kernel and root path before the table exists, so
            // the table never points at an unloaded callback.
            callback.Load(resolutionRoot.SafeGet<IKernel>(), syncRootPath);
        }

        // The native API reads entries until the CF_CALLBACK_REGISTRATION_END entry, so it must
        // stay last.
        CallbackTable = _cfCallbacks
            .Select(o => o.Registration)
            .Concat([CF_CALLBACK_REGISTRATION.CF_CALLBACK_REGISTRATION_END])
            .ToArray();
    }

    /// <summary>
    /// Calls method on <see cref="_cfCallbacks"/> but does not unregister callbacks.
    /// </summary>
    public static void UnloadCallbacks()
    {
        if (!_isLoaded)
        {
            // Unloading when nothing is loaded does nothing, so repeated Dispose calls reach here
            // without error.
            return;
        }

        foreach (var callback in _cfCallbacks)
        {
            callback.Dispose();
        }
        _cfCallbacks = [];

        // Cleared so a later connect cannot use registrations of disposed callbacks.
        CallbackTable = null;

        _isLoaded = false;
    }
}
