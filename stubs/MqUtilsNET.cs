/*
 * Stand-in for the maker's MqUtilsNET library: the event log (one line an entry on standard output),
 * the value helpers and the shared types that src/ calls. MqCenUtils.Decrypt stands in for the
 * maker's password decryption: the data file keeps passwords as they are and Decrypt returns them
 * unchanged.
 */
using System;

namespace MqUtilsNET
{
    public static class MqEventLog
    {
        public enum EventLogLevel { Always, Medium, Verbose, Debugging }

        public static string Source { get; set; } = "MqMailCheck";

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Always)
        {
            Write("Information", message);
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Always)
        {
            Write("Warning", message);
        }

        public static void LogError(string message)
        {
            Write("Error", message);
        }

        public static void LogError(Exception e)
        {
            Write("Error", e.ToString());
        }

        private static void Write(string type, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Source + " " + type + ": " + message);
        }
    }

    public static class MqCenUtils
    {
        /// <summary>
        /// The value as a number; null, empty or not a number gives 0.
        /// </summary>
        public static int IfNullL(object value)
        {
            int result;
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        public static string Decrypt(string value)
        {
            return value;
        }
    }

    public static class YesNo
    {
        public enum Values { YES, NO }
    }

    public class MqException : Exception
    {
        public MqException(string message) : base(message)
        {
        }
    }
}
