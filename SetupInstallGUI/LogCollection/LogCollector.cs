/*
 * Holds two separate, initially empty lists of NLog events, both publicly writable.
 */
using System.Collections.Generic;
using NLog;

namespace SetupInstallGUI.LogCollection
{
    public class LogCollector
    {
        public List<LogEventInfo> Logs = new List<LogEventInfo>();
        public List<LogEventInfo> DisplayLogs = new List<LogEventInfo>();
    }
}
