/*
 * Hands network code the NLog logger named Implementation.LoggerName, looked up on each access.
 */
using NLog;

namespace Themisto.Network
{
    public static class NetworkLogger
    {
        public static Logger Logger
        {
            get { return LogManager.GetLogger(Implementation.LoggerName); }
        }
    }
}
