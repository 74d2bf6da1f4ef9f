/*
 * A static relay through which classes raise log lines and sync status without knowing who
 * listens. Each method forwards to its event and does nothing when no handler is attached.
 */
using System;

namespace TallySync
{
    class EventLog
    {
        public delegate void LogMessageEvent(LogLevel Code, String Owner, String EventMessage);
        public static event LogMessageEvent LogMessage;
        /// <summary>
        /// NewLine lets one status line be built in pieces: Appender sends the file entry with
        /// false, then SUCCESS or FAIL with true.
        /// </summary>
        public delegate void TallySyncEvent(AppEvent Code, String EventMessage,Boolean NewLine);
        public static event EventLog.TallySyncEvent TallySyncStatus;
        public static void Log(LogLevel MessageLevel,String Owner,String Message)
        {
            if (LogMessage != null)
            {
                LogMessage.Invoke(MessageLevel, Owner, Message);
            }
        }
        public static void UpdateStatus(AppEvent MessageType, String Message,Boolean NewLine)
        {
            if (TallySyncStatus != null)
            {
                TallySyncStatus.Invoke(MessageType,Message,NewLine);
            }
        }
    }
}
