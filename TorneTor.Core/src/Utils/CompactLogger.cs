/*
 * Thins out repeated log output. Each message text or format string keeps its own counter, and the
 * wrapped log4net logger is called only when CountMessage returns 0 for that key. The counts live
 * in one dictionary for the life of the instance, so the same wrapper must be reused for the
 * filtering to work.
 */
using log4net;

namespace TorneTor.Utils
{
    /// <summary>
    /// Stateful wrapper, that filters messages based on previously logged counts.
    /// </summary>
    internal class CompactLogger
    {
        private readonly ILog _logger;
        /// <summary>
        /// Keyed by the raw message or format string, so Format calls with different arguments
        /// share one counter.
        /// </summary>
        private readonly Dictionary<string, int> _message2Counter;

        private readonly int _logModValue;

        public CompactLogger(ILog logger, int logModValue)
        {
            _logger = logger;
            _logModValue = logModValue;
            _message2Counter = new Dictionary<string, int>();
        }

        /// <summary>
        /// Returns the key's updated count modulo _logModValue; a new key stores and returns 0, so
        /// its first message is always written. A zero _logModValue makes the modulo throw
        /// DivideByZeroException.
        /// </summary>
        private int CountMessage(string format)
        {
            int count = -1;
            if (_message2Counter.TryGetValue(format, out int prevValue))
            {
                count = prevValue;
                if (count > 0 && count % _logModValue == 0)
                    count = -1;
            }
            _message2Counter[format] = ++count;
            return count % _logModValue;
        }

        public void Debug(string logMessage)
        {
            if (CountMessage(logMessage) == 0) _logger.Debug(logMessage);
        }

        public void DebugFormat(string format, params object[] args)
        {
            if (CountMessage(format) == 0) _logger.DebugFormat(format, args);
        }

        public void Info(string logMessage)
        {
            if (CountMessage(logMessage) == 0) _logger.Info(logMessage);
        }

        public void InfoFormat(string format, params object[] args)
        {
            if (CountMessage(format) == 0) _logger.InfoFormat(format, args);
        }

        public void Error(string logMessage)
        {
            if (CountMessage(logMessage) == 0) _logger.Error(logMessage);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            if (CountMessage(format) == 0) _logger.ErrorFormat(format, args);
        }
    }
}
