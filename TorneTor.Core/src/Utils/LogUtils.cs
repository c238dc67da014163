/*
 * Configures log4net from the named XML config file. The LocalAppData global property is set
 * first, so the configuration can resolve it while it loads.
 */
using System.IO;

using log4net;
using log4net.Config;

namespace TorneTor.Utils
{
    public class LogUtils : ILogUtils
    {
        public void InitLogger(string configFileName)
        {
            GlobalContext.Properties["LocalAppData"] = Config.Constants.LocalDataPath;

            XmlConfigurator.Configure(new FileInfo(Config.PropertyUtils.GetConfigFilePath(configFileName)));
        }
    }
}
