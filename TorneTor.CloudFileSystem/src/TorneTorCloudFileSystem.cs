/*
 * Registers a folder as a Windows cloud-files sync root and removes that registration again,
 * either through WinRT storage-provider calls routed via the injected resource or through the
 * Win32 Cloud Filter API. InitProviderAsync must run first: it stores the settings that the
 * registration and cleanup methods read, reads the platform version, creates the folder, registers
 * it and optionally adds it to search indexing. On the WinRT route, access-denied failures are
 * retried with exponential backoff and end in a Win32 fallback that first repairs the per-user
 * registry entry, while other COM failures abort at once. CleanupProviderAsync undoes the
 * registration by the same route. The public unregister and lookup methods log most failures and
 * return false, null or nothing instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFileSystem.Resource;
using log4net;
using Microsoft.Win32;
using Vanara.PInvoke;
using Windows.Storage;
using Windows.Storage.Provider;

namespace TorneTor.CloudFileSystem
{
	public class TorneTorCloudFileSystem : ITorneTorCloudFileSystem
	{
		/// <summary>
		/// Attempt budget for the WinRT registration loop; the last failed attempt goes to the
		/// Win32 fallback instead of waiting.
		/// </summary>
		private const int MAX_SHELL_REGISTRATION_RETRIES = 5;
		/// <summary>
		/// The backoff delay doubles from this base on each attempt and is capped at the max below,
		/// so attempts 1 to 4 wait 1000, 2000, 4000 and 8000 ms.
		/// </summary>
		private const int SHELL_REGISTRATION_RETRY_BASE_INTERVAL_MS = 1000;
		private const int SHELL_REGISTRATION_RETRY_MAX_INTERVAL_MS = 30000;
		/// <summary>
		/// Raw Win32 codes, compared directly with Win32Exception.NativeErrorCode and wrapped with
		/// HRESULT_FROM_WIN32 before being compared with a COMException's HResult.
		/// </summary>
		private const uint ERROR_CLOUD_FILE_INVALID_REQUEST = 380;
		private const uint ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT = 390;
		private static readonly ILog _logger = LogManager.GetLogger(typeof(TorneTorCloudFileSystem));
		/// <summary>
		/// Null until InitProviderAsync assigns it; the registration and cleanup methods read it,
		/// so InitProviderAsync must run before them.
		/// </summary>
		private CloudProviderSettings _providerSettings;
		private readonly IStorageProviderResource _storageProviderResource;

		/// <summary>
		/// Cloud Files platform integration number set by LoadPlatformInfo; it stays 0 until
		/// InitProviderAsync runs, and within this class it only appears in log messages.
		/// </summary>
		public uint CldAPIVersion { get; private set; }

		public TorneTorCloudFileSystem(IStorageProviderResource storageProviderResource)
		{
			_storageProviderResource = storageProviderResource;
		}

		/// <summary>
		/// Steps run in a fixed order: settings are stored first because the helpers read them, and
		/// the directory is created before registration because the WinRT route needs an existing
		/// folder handle. A platform-info failure throws before anything is created.
		/// </summary>
		public async Task InitProviderAsync(CloudProviderSettings providerSettings, CancellationToken cToken) 
		{
			_providerSettings = providerSettings;
			LoadPlatformInfo();
			Directory.CreateDirectory(providerSettings.SyncDir);
			var driveInfoString = TorneTor.Common.Utils.PathUtils.GetDriveInfoStringForPath(providerSettings.SyncDir);
			_logger.Debug($"Sync dir drive information: {driveInfoString}");

			// After the WinRT step, CfRegisterSyncRoot is called again with the configured
			// register flags even when the root was already registered, and a failure there is
			// only logged. If WinRT already fell back to Win32, this registers a second time.
			if (_providerSettings.RegisterViaWinRT) {
				await RegisterSyncRootViaWinRTIfNecessaryAsync(cToken);
				UpdateSyncRootRegistrationViaWin32();
			}
			else {
				RegisterSyncRootViaWin32APIIfNecessary();
			}
			// Runs after registration on both routes; an indexer failure is logged as a warning
			// and does not fail initialization.
			HandleSetupSearchIndexer();
		}

		/// <summary>
		/// Each attempt re-checks registration first, so a root registered by an earlier attempt or
		/// session ends the loop without another register call.
		/// </summary>
		private async Task RegisterSyncRootViaWinRTIfNecessaryAsync(CancellationToken cToken)
		{
			for (int attempt = 1; attempt <= MAX_SHELL_REGISTRATION_RETRIES; attempt++) {
				// ForceReRegisterShell skips the check on every attempt, so each iteration goes
				// straight to registering.
				var alreadyRegistered = !_providerSettings.ForceReRegisterShell && await IsSyncRootRegisteredAsync();
				if (alreadyRegistered) {
					_logger.Debug($"Sync root already registered via WinRT @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}'");
					break;
				}
				// Cancellation is checked only before a register attempt; an already registered
				// root returns even when the token is cancelled.
				cToken.ThrowIfCancellationRequested();
				try {
					var syncDir = await Common.Utils.WinRTUtils.GetStorageFolderAsync(_providerSettings.SyncDir, cToken);
					var syncRootInfo = CreateSyncRootInfoFromSettings(syncDir);
					await _storageProviderResource.RegisterAsync(syncRootInfo, cToken);
					_logger.Debug($"Sync root registered via WinRT @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}'");
					break;
				}
				catch (UnauthorizedAccessException winRtRegisterError) {
					// The final attempt takes no delay: a successful Win32 fallback ends
					// initialization normally, otherwise the original exception is rethrown with
					// its stack intact.
					if (attempt == MAX_SHELL_REGISTRATION_RETRIES) {
						_logger.Debug($"Failed to register sync root @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' via WinRT " +
							$"({Vanara.PInvoke.HRESULT.FromException(winRtRegisterError)}). Attempt {attempt} of {MAX_SHELL_REGISTRATION_RETRIES}. Won't try again.", winRtRegisterError);
						if (TryWin32RegisterFallback())
							return;
						throw;
					}

					// Attempt 3, for example, gives min(1000 * 2^2, 30000) = 4000 ms.
					int delayMs = (int)Math.Min(
						SHELL_REGISTRATION_RETRY_BASE_INTERVAL_MS * Math.Pow(2, attempt - 1),
						SHELL_REGISTRATION_RETRY_MAX_INTERVAL_MS);
					_logger.Debug($"Failed to register sync root @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' via WinRT " +
						$"({Vanara.PInvoke.HRESULT.FromException(winRtRegisterError)}). Attempt {attempt} of {MAX_SHELL_REGISTRATION_RETRIES}. Will retry in {delayMs}ms...");
					// Passing the token lets cancellation end the wait early by throwing, which
					// leaves the loop.
					await Task.Delay(delayMs, cToken);
				}
				catch (COMException winRTUnrecoverableError) {
					_logger.Error($"Windows rejected the sync root registration via WinRT @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' " +
						$"({Vanara.PInvoke.HRESULT.FromException(winRTUnrecoverableError)}).", winRTUnrecoverableError);
					throw new SyncRootRegistrationRejectedException($"Windows rejected the sync root registration via WinRT @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}'", winRTUnrecoverableError);
				}
			}
		}

		/// <summary>
		/// Retrieves the current user's SID (Security Identifier) as a string.
		/// Returns null if the SID cannot be determined.
		/// </summary>
		private string GetCurrentUserSID() 
		{
			// User can be null for some identities, and the null-conditional turns that into a
			// null result instead of an exception.
			try {
				var identity = WindowsIdentity.GetCurrent();
				return identity.User?.Value;  // returns string like "S-1-5-21-xxx-xxx-xxx-xxx"
			}
			catch (Exception ex) {
				_logger.Warn($"Failed to get current user SID", ex);
				return null;
			}
		}

		/// <summary>
		/// Where WinRT fails to register the sync root, we handle that here, falling back to the Win32 API registration.
		/// </summary>
		private bool TryWin32RegisterFallback() 
		{
			// The folder may already be registered by a previous client session.
			// We still need to ensure the UserSyncRoots registry entry is correct.
			if (!EnsureSyncRootRegistrationIntegrity())
				_logger.Warn($"We could not repair the sync root registration. Falling back to Win32 registration only. Expected degraded UX!");
			else
				_logger.Debug($"Registry integrity check passed. Falling back to Win32 register for this session.");

			// The integrity check above only affects logging: Win32 registration is attempted
			// whatever it returned, and any exception from it becomes a false result.
			try {
				RegisterSyncRootViaWin32APIIfNecessary();
				return true;
			}
			catch (Exception ex) {
				_logger.Debug($"Registering via Win32 API failed as a WinRT register fallback", ex);
				return false;
			}

		}

		/// <summary>
		/// Verifies and repairs the UserSyncRoots registry entry after a failed WinRT registration.
		/// </summary>
		private bool EnsureSyncRootRegistrationIntegrity() 
		{
			string syncRootId = _providerSettings.SyncRootID;
			string userSid = GetCurrentUserSID();
			string syncDir = _providerSettings.SyncDir;

			// Without a SID the value name under UserSyncRoots is unknown, so nothing can be
			// repaired.
			if (string.IsNullOrEmpty(userSid)) {
				_logger.Warn("Cannot repair UserSyncRoots: failed to get current user SID.");
				return false;
			}

			// SyncRootManager registration path
			string syncRootManagerPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\{syncRootId}";

			try {
				// Opening the HKLM key for writing needs write rights on it; a denied open throws,
				// is caught below and gives false.
				using var syncRootKey = Registry.LocalMachine.OpenSubKey(syncRootManagerPath, writable: true);
				if (syncRootKey == null) {
					_logger.Debug($"No SyncRootManager subkey found for '{syncRootId}'. Nothing to repair.");
					// A missing key counts as success, so the fallback logs the check as passed.
					return true; // nothing to repair (sync root was never registered)
				}

				// CreateSubKey opens the subkey when it exists and creates it otherwise; the
				// finally below disposes it on every return path.
				var userSyncRootsKey = syncRootKey.CreateSubKey("UserSyncRoots", writable: true);
				try {
					if (userSyncRootsKey == null) {
						_logger.Warn($"Could not open/create '{"UserSyncRoots"}' subkey under '{syncRootId}'.");
						return false;
					}

					// A value of another registry type casts to null and is treated as missing, so
					// it gets overwritten.
					string currentValue = userSyncRootsKey.GetValue(userSid) as string;

					// The match ignores case, so a stored path that differs from SyncDir only in
					// letter case counts as correct and is left unchanged.
					if (string.Equals(currentValue, syncDir, StringComparison.OrdinalIgnoreCase)) {
						// Already correct
						_logger.Debug($"UserSyncRoots\\{userSid} already correct ('{TorneTor.Utils.Obfuscator.Path(syncDir)}'). No-op.");
						return true;
					}

					// Repair the value
					userSyncRootsKey.SetValue(userSid, syncDir, RegistryValueKind.String);
					_logger.Info($"Repaired UserSyncRoots\\{userSid} = '{TorneTor.Utils.Obfuscator.Path(syncDir)}' under '{syncRootId}' (was: {(currentValue == null ? "<missing>" : $"'{TorneTor.Utils.Obfuscator.Path(currentValue)}'")}).");
					return true;
				}
				finally {
					userSyncRootsKey?.Dispose();
				}
			}
			catch (System.Security.SecurityException ex) {
				_logger.Warn($"Access denied repairing UserSyncRoots under '{syncRootId}' - likely needs elevation. ({ex.Message})", ex);
			}
			catch (UnauthorizedAccessException ex) {
				_logger.Warn($"Unauthorized repairing UserSyncRoots under '{syncRootId}' - likely needs elevation. ({ex.Message})", ex);
			}
			catch (Exception ex) {
				_logger.Warn($"Unexpected failure repairing UserSyncRoots under '{syncRootId}'", ex);
			}
			// All three catches above fall through to this false, so no exception escapes to the
			// caller.
			return false;
		}

		/// <summary>
		/// Requires InitProviderAsync to have run, since the route and the path come from the
		/// stored settings. The WinRT branch swallows unregister errors, while the Win32 branch
		/// throws through ThrowIfFailed when CfUnregisterSyncRoot fails.
		/// </summary>
		public async Task CleanupProviderAsync(CancellationToken cToken)
		{
			if (_providerSettings.RegisterViaWinRT) {
				// A failed lookup is logged and reads as not registered, so cleanup then does
				// nothing.
				var alreadyRegistered = await IsSyncRootRegisteredViaWinRTAsync();
				if (alreadyRegistered) {
					await UnregisterSyncRootViaWinRTAsync(_providerSettings.SyncRootID, cToken);
				}
			}
			else {
				bool registeredViaWin32 = _storageProviderResource.IsSyncRootRegisteredWin32(_providerSettings.SyncDir);
				if (registeredViaWin32) {
					Vanara.PInvoke.CldApi.CfUnregisterSyncRoot(_providerSettings.SyncDir).ThrowIfFailed();
					_logger.Debug("Sync root unregistered.");
				}
			}
		}

		/// <summary>
		/// Call before creating Watcher in case new sync dir or new client version is provided.
		/// </summary>
		private void RegisterSyncRootViaWin32APIIfNecessary()
		{
			// An existing registration means no call at all, so registration settings are not sent
			// again for that root on this route.
			bool alreadyRegistered = _storageProviderResource.IsSyncRootRegisteredWin32(_providerSettings.SyncDir);
			if (alreadyRegistered) {
				_logger.Debug($"Sync root already registered via Win32 @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' (APIVersion: {CldAPIVersion}).");
				return;
			}
			RegisterSyncRootViaWin32();
			_logger.Info($"Sync root registered via Win32 @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' (APIVersion: {CldAPIVersion}).");
		}

		/// <summary>
		/// Updates the sync root registration information as needed.
		/// </summary>
		private void UpdateSyncRootRegistrationViaWin32()
		{
			// Catching only CloudProviderException tolerates a failed CfRegisterSyncRoot result,
			// while other exceptions, such as those from the settings getters, propagate.
			try {
				RegisterSyncRootViaWin32();
				_logger.Debug($"Sync root registration updated via Win32 @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' (Flags: {_providerSettings.RegisterFlags}).");
			}
			catch (CloudProviderException ex) {
				_logger.Error($"Failed to update sync root registration via Win32 @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}'. The sync root will be populated on demand.", ex);	
			}
		}

		/// <summary>
		/// Builds the registration and policy structs from settings and passes them by reference; a
		/// failed HRESULT becomes a CloudProviderException that carries it.
		/// </summary>
		private void RegisterSyncRootViaWin32()
		{
			var syncDirPath = _providerSettings.SyncDir;
			HRESULT result;
			var registration = _providerSettings.GetRegistrationStruct();
			var policies = _providerSettings.GetPolicyStruct();
			result = Vanara.PInvoke.CldApi.CfRegisterSyncRoot(syncDirPath, in registration, in policies, _providerSettings.RegisterFlags);
			if (result.Failed) {
				throw new CloudProviderException("Failed to register sync root via Win32 @ '" + TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir) + "'", result);
			}
		}

		/// <summary>
		/// Unregister the SyncRoot with the specified sync root Id.
		/// </summary>
		public async Task UnregisterSyncRootViaWinRTAsync(string syncRootId, CancellationToken cToken) 
		{
			// Argument validation sits outside the try, so a blank ID throws; every later failure,
			// cancellation included, is logged and swallowed, so callers cannot tell success from
			// failure.
			ArgumentException.ThrowIfNullOrWhiteSpace(syncRootId);
			_logger.Info($"Unregister sync root with Id \"{syncRootId}\" from shell...");

			try {
				await _storageProviderResource.UnregisterAsync(syncRootId, cToken);
				_logger.Info($"Sync root unregistered from shell.");
			}
			catch (OperationCanceledException) {
				_logger.Debug($"Unregister sync root ID '{syncRootId}' was canceled.");
			}
			catch (COMException comEx) when ((HRESULT)comEx.HResult == HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_NOT_FOUND)) {
				// ERROR_NOT_FOUND
				_logger.Warn($"A sync root with ID '{syncRootId}' was not found.");
			}
			catch (COMException comEx) when ((HRESULT)comEx.HResult == HRESULT.HRESULT_FROM_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST)) {
				// ERROR_CLOUD_FILE_INVALID_REQUEST
				_logger.Warn($"Failed to unregister sync-root with ID '{syncRootId}'. It might be still in use. Make sure that the client is no longer running and try again.");
			}
			catch (COMException comEx) {
				// The filtered catches above match WinRT errors by comparing the COM HResult with
				// the Win32 code wrapped by HRESULT_FROM_WIN32; any other COM error lands here.
				_logger.Error($"Unregister provider failed\n{Win32Error.FromException(comEx)}", comEx);
			}
			catch (Exception ex) {
				_logger.Error($"Unregister provider failed ({ex.GetType().Name}): {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Unregister the SyncRoot with the specified sync root folder path.
		/// </summary>
		public async Task<bool> UnregisterSyncRootViaWin32ByPathAsync(string syncRootPath, CancellationToken cToken)
		{
			// Returns true only when the unregister call completes; a blank path throws, and every
			// other failure is logged and yields false.
			ArgumentException.ThrowIfNullOrWhiteSpace(syncRootPath);
			_logger.Info($"Unregister sync root @ \"{syncRootPath}\" from shell...");

			try {
				await _storageProviderResource.UnregisterByPathAsync(syncRootPath, cToken);
				_logger.Info($"Sync root unregistered from shell.");
				return true;
			}
			catch (OperationCanceledException) {
				_logger.Debug($"Unregister sync root @ '{syncRootPath}' was canceled.");
			}
			catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == (uint)Win32Error.ERROR_NOT_FOUND) {
				_logger.Warn($"A sync root could not be found @ '{syncRootPath}'. Are you sure this is a valid sync root path?");
			}
			catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == ERROR_CLOUD_FILE_INVALID_REQUEST) {
				_logger.Warn($"Failed to unregister sync-root @ '{syncRootPath}'. It might be still in use. Make sure that the client is no longer running and try again.");
			}
			catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT) {
				_logger.Warn($"The path you specified ('{syncRootPath}') is not a valid sync root. Did you already un-register it?");
			}
			catch (System.ComponentModel.Win32Exception win32Ex) {
				// The codes above are matched against NativeErrorCode directly rather than as
				// wrapped HRESULTs, and any other Win32 error lands here.
				_logger.Error($"Unregister sync root failed\n{Win32Error.FromException(win32Ex)}", win32Ex);
			}
			catch (Exception ex) {
				_logger.Error($"Unregister sync root failed ({ex.GetType().Name}): {ex.Message}", ex);
			}
			return false;
		}

		/// <summary>
		/// Verifies the shell is holding a SyncRoot registration for the given sync directory.
		/// </summary>
		private async Task<bool> IsSyncRootRegisteredAsync()
		{
			// A failed WinRT lookup also yields false here, since the lookup returns null, and
			// then the Win32 check is skipped.
			var isRegisteredViaWinRT = await IsSyncRootRegisteredViaWinRTAsync();
			if (!isRegisteredViaWinRT)
				return false;

			if (_storageProviderResource.IsSyncRootRegisteredWin32(_providerSettings.SyncDir))
				return true;

			// WinRT has claimed a slot, but the cloud filter driver on behalf of Win32 has not.
			_logger.Warn($"Sync root registered via WinRT but unknown to the cloud filter driver @ '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}'. Will re-register.");
			return false;
		}

		/// <summary>
		/// Checks if the sync root for the given path is still registered with CFAPI via WinRT
		/// </summary>
		private async Task<bool> IsSyncRootRegisteredViaWinRTAsync()
		{
			var syncRootInfo = await GetWinRTSyncRootInfoByPathAsync(_providerSettings.SyncDir); 
			return syncRootInfo != null;
		}
		
		public async Task<StorageProviderSyncRootInfo> GetWinRTSyncRootInfoByPathAsync(string syncDir, bool suppressError = false)
		{
			// Any exception, not only a not-found one, becomes null, so callers cannot tell an
			// unregistered folder from a failed lookup; suppressError only silences the log.
			try {
				return await _storageProviderResource.GetSyncRootInformationForFolder(syncDir);
			}
			catch (Exception ex) {
				if (!suppressError)
					_logger.Error($"Failed to fetch sync root information for '{TorneTor.Utils.Obfuscator.Path(syncDir)}' ({HRESULT.FromException(ex)})", ex);
			}
			return null;
		}

		public StorageProviderSyncRootInfo GetWinRTSyncRootInfoById(string syncRootId, bool suppressError = false)
		{
			try {
				// Same contract as the path lookup, but synchronous: every exception becomes null.
				return _storageProviderResource.GetSyncRootInformationForId(syncRootId);
			}
			catch (Exception ex) {
				if (!suppressError)
					_logger.Error($"Failed to fetch sync root information for ID '{syncRootId}' ({HRESULT.FromException(ex)})", ex);
			}
			return null;
		}

		private void LoadPlatformInfo()
		{
			// ThrowIfFailed throws on a failed HRESULT, which aborts InitProviderAsync before the
			// sync directory is created.
			Vanara.PInvoke.CldApi.CfGetPlatformInfo(out Vanara.PInvoke.CldApi.CF_PLATFORM_INFO platformInfo).ThrowIfFailed();
			CldAPIVersion = platformInfo.IntegrationNumber;
		}

		private void HandleSetupSearchIndexer()
		{
			if (_providerSettings.RegisterWithSearchIndexer) {
				IncludeSyncDirectoryInSearchIndexing();
			}
		}

		/// <summary>
		/// Includes the sync-root directory with the windows search indexer. 
		/// </summary>
		private void IncludeSyncDirectoryInSearchIndexing()
		{
			bool searchIndexingSuccessful = TorneTor.Utils.WindowsSearchIndexer.IncludeDirectory(_providerSettings.SyncDir);
			if (!searchIndexingSuccessful) {
				_logger.Warn($"Failed to include sync directory '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' with the windows search indexer.");
				return;
			}
			_logger.Debug($"Included sync directory '{TorneTor.Utils.Obfuscator.Path(_providerSettings.SyncDir)}' in windows search indexing.");
		}

		/// <summary>
		/// For example, parts P, S and A give "P!S!A"; no part is validated or escaped.
		/// </summary>
		public static string GetSyncRootId(string providerName, string userSID, string accountName)
		{
			// The ID is built from the three parts joined by "!", so the SID segment is the bare
			// user SID.
			return $"{providerName}!{userSID}!{accountName}";
		}

		/// <summary>
		/// Returns an implementation of the StorageProviderSyncRootInfo necessary for hydration (only needed when using WinRT to register the sync root).
		/// </summary>
		/// <param name="syncDirFolder">The sync folder's existing folder handle.</param>
		private StorageProviderSyncRootInfo CreateSyncRootInfoFromSettings(IStorageFolder syncDirFolder)
		{
			var policyFlags = _providerSettings.GetWinRTPolicies();
			// Context carries the sync directory path as UTF-8 bytes. The Uri constructor throws
			// when RecycleBinUri is null or not an absolute URI, and that exception escapes the
			// registration retry loop.
			var syncRootInfo = new StorageProviderSyncRootInfo {
				Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(_providerSettings.SyncDir, Windows.Security.Cryptography.BinaryStringEncoding.Utf8),
				DisplayNameResource = _providerSettings.ProviderDisplayName,
				HardlinkPolicy = policyFlags.HardlinkPolicy,
				HydrationPolicy = policyFlags.HydrationPolicy,
				HydrationPolicyModifier = policyFlags.HydrationPolicyModifier,
				IconResource = _providerSettings.IconResourcePath,
				ProtectionMode = StorageProviderProtectionMode.Unknown,
				ProviderId = _providerSettings.ProviderID,
				AllowPinning = _providerSettings.AllowPinning,
				Id = _providerSettings.SyncRootID,
				InSyncPolicy = policyFlags.InSyncPolicy,
				Path = syncDirFolder,
				PopulationPolicy = policyFlags.PopulationPolicy,
				RecycleBinUri = new Uri(_providerSettings.RecycleBinUri),
				ShowSiblingsAsGroup = false,
				Version = _providerSettings.ProviderVersion.ToString(),
			};
			return syncRootInfo;
		}
	}
}
