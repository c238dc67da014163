/*
 * Exposes one operation that extracts the resource assembly.
 */
namespace TorneTor.Tray.Utils
{
    public interface IResourceAssemblyUtils
    {
        void ExtractResourceAssembly();
    }
}
