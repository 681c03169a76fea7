/*
 * Formats log entries of five levels into single timestamped lines on standard error. Every public
 * method funnels into Write, which adds the event id only when it is non-zero and the result label
 * only when it is not null.
 */
using System;

namespace Common.Helper
{
    /// <summary>
    /// Writes each entry as one line on standard error: time, level, event id and result label
    /// when given, then the message.
    /// </summary>
    public static class Logger
    {
        public static void Error(Exception ex, int eventId = 0)
        {
            // ToString carries the exception type, message and stack trace, and Write flattens
            // them to one line.
            Write("ERROR", ex.ToString(), eventId, null);
        }

        public static void Error(string message, int eventId = 0, string resultLabel = null)
        {
            Write("ERROR", message, eventId, resultLabel);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message, 0, null);
        }

        public static void Info(string message, string resultLabel = null)
        {
            Write("INFO", message, 0, resultLabel);
        }

        public static void DebugInfo(string message, int eventId = 0, string resultLabel = null)
        {
            Write("DEBUG", message, eventId, resultLabel);
        }

        public static void VerboseInfo(string message)
        {
            Write("VERBOSE", message, 0, null);
        }

        private static void Write(string level, string message, int eventId, string resultLabel)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level;
            if (eventId != 0)
                line += " [" + eventId + "]";
            if (resultLabel != null)
                line += " " + resultLabel + ":";
            // Carriage returns are dropped and each newline becomes " | ", so a multi-line text
            // such as a stack trace stays on one line; message must not be null, since Replace is
            // called on it.
            line += " " + message.Replace("\r", "").Replace("\n", " | ");
            Console.Error.WriteLine(line);
        }
    }
}
