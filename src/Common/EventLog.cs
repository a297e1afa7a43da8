/*
 * Writes error and warning entries to the Windows event log under one source name, after
 * registering that source if it does not exist yet. When an exception is given, each writer
 * appends the exception's message, source and stack trace on separate lines.
 */
using System;
using System.Diagnostics;

namespace DocabDbControl.Common
{
    public static class EventLog
    {
        /// <summary>
        /// イベントログソース
        /// </summary>
        public static void CreateEventLogSource()
        {
            if (!System.Diagnostics.EventLog.SourceExists(Const.EVENTLOG_SOURCE_NAME))
            {
                // An empty log name places the new source in the Application log.
                System.Diagnostics.EventLog.CreateEventSource(Const.EVENTLOG_SOURCE_NAME, "");
            }
        }

        public static void WriteErrorLog(string msg)
        {
            WriteErrorLog(msg, null);
        }

        public static void WriteErrorLog(string msg, Exception ex)
        {
            string text = "";
            if (ex != null)
            {
                // A comma precedes the stack trace line, matching the log file's exception format.
                text = string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
            }
            System.Diagnostics.EventLog.WriteEntry(Const.EVENTLOG_SOURCE_NAME, msg + text, EventLogEntryType.Error);
        }

        public static void WriteWarnLog(string msg)
        {
            WriteWarnLog(msg, null);
        }

        public static void WriteWarnLog(string msg, Exception ex)
        {
            string text = "";
            if (ex != null)
            {
                text = string.Format("\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace);
            }
            System.Diagnostics.EventLog.WriteEntry(Const.EVENTLOG_SOURCE_NAME, msg + text, EventLogEntryType.Warning);
        }
    }
}
