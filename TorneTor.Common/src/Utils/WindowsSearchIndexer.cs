/*
 * Adds an include or exclude rule for a directory to the Windows Search system index through the
 * Search API COM objects. Both methods build a file URL pattern and walk from the search manager
 * to the catalog to its crawl scope manager. They then add one user scope rule and save, returning
 * false on any exception.
 */
namespace TorneTor.Utils;


using Vanara.InteropServices;
using Vanara.PInvoke.SearchApi;

public static class WindowsSearchIndexer
{
    public const string MS_SEARCH_INDEX = "SystemIndex";

    /// <summary>
    /// Includes a given directory in the Windows Search index.
    /// </summary>
    /// <param name="path">the directory path to include</param>
    /// <returns>true on success, false on failure </returns>
    public static bool IncludeDirectory(string path)
    {
        string moduleSpec = $"file:///{path.Trim('\\')}\\*";

        // The using declarations dispose the releasers in reverse order when the try block exits,
        // even when a call throws before the catch returns false.
        try
        {
            using ComReleaser<ISearchManager> managerReleaser = ComReleaserFactory.Create((ISearchManager)new CSearchManager());
            ISearchManager manager = managerReleaser.Item;

            using ComReleaser<ISearchCatalogManager> catalogManagerReleaser = ComReleaserFactory.Create(manager.GetCatalog(MS_SEARCH_INDEX));
            ISearchCatalogManager catalogManager = catalogManagerReleaser.Item;

            using ComReleaser<ISearchCrawlScopeManager> crawlScopeReleaser = ComReleaserFactory.Create(catalogManager.GetCrawlScopeManager());
            ISearchCrawlScopeManager scopeManager = crawlScopeReleaser.Item;

            // The first true makes this an include rule and the second lets it override rules on
            // child scopes.
            scopeManager.AddUserScopeRule(moduleSpec, true, true, FOLLOW_FLAGS.FF_INDEXCOMPLEXURLS);
            scopeManager.SaveAll();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Excludes a given directory from the Windows Search index.
    /// </summary>
    /// <param name="path">the directory path to exclude</param>
    /// <returns>true on success, false on failure </returns>
    public static bool ExcludeDirectory(string path)
    {
        string moduleSpec = $"file:///{path.Trim('\\')}\\*";

        try
        {
            using ComReleaser<ISearchManager> managerReleaser = ComReleaserFactory.Create((ISearchManager)new CSearchManager());
            ISearchManager manager = managerReleaser.Item;

            using ComReleaser<ISearchCatalogManager> catalogManagerReleaser = ComReleaserFactory.Create(manager.GetCatalog(MS_SEARCH_INDEX));
            ISearchCatalogManager catalogManager = catalogManagerReleaser.Item;

            using ComReleaser<ISearchCrawlScopeManager> crawlScopeReleaser = ComReleaserFactory.Create(catalogManager.GetCrawlScopeManager());
            ISearchCrawlScopeManager scopeManager = crawlScopeReleaser.Item;

            // Same rule shape, but with include set to false and FF_SUPPRESSINDEXING, so the
            // directory's contents are kept out of the index.
            scopeManager.AddUserScopeRule(moduleSpec, false, true, FOLLOW_FLAGS.FF_SUPPRESSINDEXING);
            scopeManager.SaveAll();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
