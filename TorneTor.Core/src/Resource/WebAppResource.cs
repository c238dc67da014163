/*
 * Opens registry items and the tenant trash in the web app by filling a URL template with the
 * configured WebAppUrl, the tenant's backend id and the item's backend id, then passing it to
 * IProcessUtils.OpenUrl. The public methods catch every exception, log it, show an error toast and
 * return false; a user without a tenant also yields false, but without a toast. The template is
 * chosen from the item's RegistryType.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resources.Common.Config;
using TorneTor.Utils;
using TorneTor.Utils.Entry;

namespace TorneTor.Resource
{
  public class WebAppResource : IWebAppResource
  {
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(WebAppResource));

    /// <summary>
    /// Placeholders are {0} web app URL, {1} tenant backend id and {2} item backend id; the tenant
    /// and trash templates leave out {2}, and string.Format ignores the surplus argument.
    /// </summary>
    public const string WEB_DOCUMENT_URL_TEMPLATE = "{0}/?tenantId={1}&documentId={2}";
    private const string WEB_FOLDER_URL_TEMPLATE = "{0}/tenant/{1}/view/search/folder/{2}";
    private const string WEB_COLLECTION_URL_TEMPLATE = "{0}/tenant/{1}/view/search/collection/{2}";
    private const string WEB_TENANT_URL_TEMPLATE = "{0}/tenant/{1}/view/search/collection";
    private const string WEB_TRASHBIN_URL_TEMPLATE = "{0}/tenant/{1}/view/search/trash";

    private readonly IDistributorInfoResource _distributorInfoResource;
    private readonly IRegistryPersistence _registryPersistence;
    private readonly IProcessUtils _processUtils;

    public WebAppResource(IDistributorInfoResource distributorInfoResource, IRegistryPersistence registryPersistence, IProcessUtils processUtils)
    {
      _distributorInfoResource = distributorInfoResource;
      _registryPersistence = registryPersistence;
      _processUtils = processUtils;
    }

    public async Task<bool> OpenTrashInWebAppAsync(string userId, CancellationToken cToken)
    {
      try
      {
        // Argument and configuration checks throw inside the try, so a blank userId or missing
        // WebAppUrl ends as a logged warning, a toast and false rather than an exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        if (string.IsNullOrWhiteSpace(_distributorInfoResource.WebAppUrl))
        {
          throw new ArgumentException("No WebAppUrl has been configured.");
        }

        var tenant = await _registryPersistence.LoadTenantForUserAsync(userId, cToken);
        if (tenant == null)
        {
          return false;
        }

        _processUtils.OpenUrl(string.Format(WEB_TRASHBIN_URL_TEMPLATE, _distributorInfoResource.WebAppUrl, tenant.BackendId));
        return true;
      }
      catch (Exception e)
      {
        _logger.Warn("Failed to open document in web app", e);
        Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.ErrorOpenTrashInWebAppNotification));
        return false;
      }
    }

    public async Task<bool> OpenInWebAppAsync(RegistryEntry entry, CancellationToken cToken)
    {
      // A null entry throws before the try, so it reaches the caller instead of producing a toast.
      ArgumentNullException.ThrowIfNull(entry);
      try
      {
        return await DoOpenWebAppAsync(entry.UserId, entry.BackendId, entry.FileType, cToken);
      }
      catch (Exception e)
      {
        _logger.Warn($"Failed to open {entry.FileType} in web app", e);
        Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorOpenInWebAppNotification));
        return false;
      }
    }

    public async Task<bool> OpenInWebAppAsync(IEntryWrapper entryWrapper, CancellationToken cToken)
    {
      ArgumentNullException.ThrowIfNull(entryWrapper);
      try
      {
        return await DoOpenWebAppAsync(entryWrapper.UserId, entryWrapper.BackendId, entryWrapper.FileType, cToken);
      }
      catch (Exception e)
      {
        _logger.Warn($"Failed to open {entryWrapper.FileType} in web app", e);
        Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorOpenInWebAppNotification));
        return false;
      }
    }

    private async Task<bool> DoOpenWebAppAsync(string userId, string backendId, RegistryType registryType, CancellationToken cToken)
    {
      ArgumentException.ThrowIfNullOrWhiteSpace(userId);
      ArgumentException.ThrowIfNullOrWhiteSpace(backendId);
      if (string.IsNullOrWhiteSpace(_distributorInfoResource.WebAppUrl))
      {
        throw new ArgumentException("No WebAppUrl has been configured.");
      }

      // For a WebAppUrl W, tenant backend id t1 and a Folder with backend id f9, the opened URL is
      // W/tenant/t1/view/search/folder/f9.
      var tenant = await _registryPersistence.LoadTenantForUserAsync(userId, cToken);
      if (tenant == null)
      {
        return false;
      }

      var urlFormat = GetUrlFormatForRegistryType(registryType);

      _processUtils.OpenUrl(string.Format(urlFormat, _distributorInfoResource.WebAppUrl, tenant.BackendId, backendId));
      return true;
    }

    private static string GetUrlFormatForRegistryType(RegistryType type)
    {
      // Any type other than the four listed throws, which the public callers turn into a toast and
      // false.
      return type switch
      {
        RegistryType.Document => WEB_DOCUMENT_URL_TEMPLATE,
        RegistryType.Folder => WEB_FOLDER_URL_TEMPLATE,
        RegistryType.Collection => WEB_COLLECTION_URL_TEMPLATE,
        RegistryType.TENANT => WEB_TENANT_URL_TEMPLATE,
        _ => throw new ArgumentException($"{type} cannot be opened via web URL")
      };
    }
  }
}
