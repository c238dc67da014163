/*
 * Writes a shortened logger name into log4net pattern layout output. Every namespace segment is
 * cut to its first character and the last segment is kept whole.
 */
using log4net.Core;
using log4net.Layout.Pattern;
using System.IO;
using System.Linq;

namespace TorneTor.Tray.Utils
{
    /// <summary>
    /// log4net pattern converter that shortens the logger name, e.g.
    /// "TorneTor.Tray.Utils.ImageResource" becomes "L.T.U.ImageResource".
    /// </summary>
    public sealed class AbbreviatedPackageConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            // An empty or null logger name produces no text at all, not an error.
            writer.Write(GetAbbreviatedLoggerName(loggingEvent.LoggerName));
        }

        private static string GetAbbreviatedLoggerName(string loggerName)
        {
            return string.IsNullOrEmpty(loggerName) ?
                "" :
                GetAbbreviatedLoggerName(loggerName.Split('.'));
        }

        private static string GetAbbreviatedLoggerName(string[] components)
        {
            // A name without dots is written unchanged. For example, "Program" stays "Program".
            return components.Length == 1 ?
                components[0] :
                GetAbbreviatedNamespace(components) + "." + components.Last();
        }

        private static string GetAbbreviatedNamespace(string[] components)
        {
            // Only the first character of each segment before the last is kept. For example,
            // "TorneTor.Tray.Utils.ImageResource" splits into four parts, and T, T and U are
            // joined to give "T.T.U.ImageResource".
            return string.Join(".", components.Take(components.Length - 1).Select(c => c[0]));
        }
    }
}
