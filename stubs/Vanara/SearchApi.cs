// Stand-in for Vanara.PInvoke.SearchApi (Windows Search, searchapi.h), which is not served: the
// members the project calls, with the Win32 values of FOLLOW_FLAGS. There is no Windows Search
// service here: creating a CSearchManager throws COMException(REGDB_E_CLASSNOTREG), as on a
// Windows installation without the search feature. The callers catch it and report false.

using System.Runtime.InteropServices;

namespace Vanara.PInvoke.SearchApi;

/// <summary>How a crawl scope rule follows URLs (FOLLOW_FLAGS).</summary>
[Flags]
public enum FOLLOW_FLAGS : uint
{
    FF_INDEXCOMPLEXURLS = 0x1,
    FF_SUPPRESSINDEXING = 0x2,
}

public interface ISearchManager
{
    ISearchCatalogManager GetCatalog(string pszCatalog);
}

public interface ISearchCatalogManager
{
    ISearchCrawlScopeManager GetCrawlScopeManager();
}

public interface ISearchCrawlScopeManager
{
    void AddUserScopeRule(string pszUrl, bool fInclude, bool fOverrideChildren, FOLLOW_FLAGS fFollowFlags);

    void SaveAll();
}

/// <summary>The Windows Search manager class; not available here.</summary>
public class CSearchManager : ISearchManager
{
    /// <exception cref="COMException">Always: the search manager class is not registered.</exception>
    public CSearchManager()
    {
        throw new COMException("Windows Search is not available.", HRESULT.REGDB_E_CLASSNOTREG);
    }

    public ISearchCatalogManager GetCatalog(string pszCatalog)
    {
        throw new COMException("Windows Search is not available.", HRESULT.REGDB_E_CLASSNOTREG);
    }
}
