/*
 * Declares the read-only settings a configuration source supplies. Even the default settings are
 * typed as strings, which leaves any conversion to consumers.
 */
namespace TorneTor.Resources.Common.Config {
    public interface IConfigurationResource {
        string WebAppUrl { get; }

        string DefaultDeleteDocumentsInBackend { get; }

        string DefaultAutoUploadChanges { get; }

        string DefaultAutoLogout { get; }

        string ReportUploadUrl { get; }

        string UpdateIndexUrl { get; }

        string UpdateIndexUrlStaging { get; }
    }
}
