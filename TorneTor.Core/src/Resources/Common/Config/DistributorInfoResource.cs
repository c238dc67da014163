/*
 * Exposes the configuration resource's distributor values: URLs pass straight through, and the two
 * default flags are parsed from text into bools on every read.
 */
namespace TorneTor.Resources.Common.Config
{
    /// <summary>
    /// The distributor's configuration with its default settings parsed.
    /// </summary>
    public class DistributorInfoResource : IDistributorInfoResource
    {
        private readonly IConfigurationResource _configurationResource;

        public DistributorInfoResource(IConfigurationResource configurationResource)
        {
            _configurationResource = configurationResource;
        }

        public string WebAppUrl => _configurationResource.WebAppUrl;

        /// <summary>
        /// bool.Parse accepts only "true" or "false" in any case, with surrounding whitespace
        /// allowed. Nothing is cached, so any other text or null throws on every access.
        /// </summary>
        public bool DefaultDeleteDocumentsInBackend => bool.Parse(_configurationResource.DefaultDeleteDocumentsInBackend);

        public bool DefaultAutoUploadChanges => bool.Parse(_configurationResource.DefaultAutoUploadChanges);

        public string ReportUploadUrl => _configurationResource.ReportUploadUrl;

        public string UpdateIndexUrl => _configurationResource.UpdateIndexUrl;

        public string UpdateIndexUrlStaging => _configurationResource.UpdateIndexUrlStaging;
    }
}
