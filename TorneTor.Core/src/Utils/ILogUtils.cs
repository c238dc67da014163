/*
 * Initializes logging from a named configuration file.
 */
namespace TorneTor.Utils
{
    public interface ILogUtils
    {
        void InitLogger(string configFileName);
    }
}
