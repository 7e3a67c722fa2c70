/*
 * Describes one log entry: severity, timestamp, message text and an optional callback that takes a
 * MessageBoxResult. Every property is set only in the constructors. The Severity values rise from
 * Message 0 to Error 2.
 */
using System;
using System.Windows;

namespace WelviNia.ClientConfig.Model
{
    public enum Severity
    {
        Message = 0,
        Warning = 1,
        Error = 2
    }
        
    public class LogMessageModel
    {
        public DateTime DateTime { get; private set; }

        public string Message { get; private set; }

        public Action<MessageBoxResult> OnMessageCloseAction { get; private set; }

        public Severity Severity { get; private set; }

        public LogMessageModel(Severity severity, DateTime dateTime, string message, Action<MessageBoxResult> onMessageCloseAction = null)
        {
            Severity = severity;
            DateTime = dateTime;
            Message = message;
            OnMessageCloseAction = onMessageCloseAction;
        }

        /// <summary>
        /// This overload stamps the entry with DateTime.UtcNow, so times are UTC unless the caller
        /// passes its own.
        /// </summary>
        public LogMessageModel(Severity severity, string message, Action<MessageBoxResult> onMessageCloseAction = null)
            : this(severity, DateTime.UtcNow, message, onMessageCloseAction)
        {
        }
    }
}
