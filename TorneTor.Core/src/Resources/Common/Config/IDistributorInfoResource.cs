/*
 * Read-only distributor settings: web, report and update index URLs, including staging, plus two
 * default behaviour flags.
 */
namespace TorneTor.Resources.Common.Config
{
    public interface IDistributorInfoResource
    {
        string WebAppUrl { get; }

        bool DefaultDeleteDocumentsInBackend { get; }

        bool DefaultAutoUploadChanges { get; }

        string ReportUploadUrl { get; }

        string UpdateIndexUrl { get; }

        string UpdateIndexUrlStaging { get; }
    }
}
