/*
 * Writes messages to the Windows event log and flattens an exception chain into one string, with
 * each inner exception's message on a new line after "InnerException: ".
 */
using System.Diagnostics;

namespace WelviNia.Service;

public static class Exceptions
{
    public static void WriteErrorToEventLog(string Message)
    {
        string LogName = "WelviNia Service Log";
        var SourceName = "Application";
        // The source is registered in the Application log on first use and reused afterwards;
        // registering a new source needs administrative rights.
        if (!EventLog.SourceExists(LogName))
        {
            EventLog.CreateEventSource(LogName, SourceName);
        }

        EventLog.WriteEntry(LogName, Message);
    }

    /// <summary>
    /// Recurses through InnerException. A non-empty msgs replaces this exception's own message as
    /// the text that starts the result.
    /// </summary>
    public static string GetExceptionMessages(this Exception e, string msgs = "")
    {
        if (e == null) return string.Empty;
        if (msgs == "")
            msgs = e.Message;
        if (e.InnerException != null)
            msgs += "\r\n" + "InnerException: " + e.InnerException.GetExceptionMessages("");
        return msgs;
    }
}
