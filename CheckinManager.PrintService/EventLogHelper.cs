/*
 * Writes messages and exceptions to the Windows Application event log under a fixed source name;
 * the exception overload formats its text and routes it through the message overload.
 */
using System;
using System.Globalization;
using System.Diagnostics;

namespace CheckinManager.PrintService
{
    public static class EventLogHelper
    {
        public static void Write(string message, EventLogEntryType entryType)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Checkin Print Service";
                eventLog.WriteEntry(message, entryType);
            }
        }

        public static void Write(Exception err)
        {
            if (err == null)
            {
                return;
            }
            // Only the top-level message and stack trace are written, joined by a line break;
            // inner exceptions are not included.
            Write(string.Format(CultureInfo.InvariantCulture, "{0} \r\n {1}", err.Message, err.StackTrace), EventLogEntryType.Error);
        }
    }
}
