/*
 * Exposes configuration values through IConfigurationResource by forwarding each property to a
 * same-named member of Configuration. The value is read again on every access and never cached
 * here.
 */
namespace TorneTor.Resources.Common.Config {
    public sealed class ConfigurationResource : IConfigurationResource {
        public string WebAppUrl => Configuration.webAppUrl;

        public string DefaultDeleteDocumentsInBackend => Configuration.defaultDeleteDocumentsInBackend;

        public string DefaultAutoUploadChanges => Configuration.defaultAutoUploadChanges;

        public string DefaultAutoLogout => Configuration.defaultAutoLogout;

        public string ReportUploadUrl => Configuration.reportUploadUrl;

        public string UpdateIndexUrl => Configuration.updateIndexUrl;

        /// <summary>
        /// Reads updateIndexStagingUrl, whose words come in a different order than in this
        /// property's name.
        /// </summary>
        public string UpdateIndexUrlStaging => Configuration.updateIndexStagingUrl;
    }
}
