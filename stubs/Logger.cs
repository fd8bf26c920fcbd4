// Stand-in for the host's logging service (Evritra.Modern.Utilities.Services.Logging): one line a
// message on standard error.
using System;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Info,
            Error
        }

        /// <summary>
        /// The message is formatted only when arguments are given, since plain messages may carry
        /// device paths with braces.
        /// </summary>
        public static void Log(LogSeverity severity, string format, params object[] args)
        {
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            Console.Error.WriteLine("{0} {1}: {2}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), severity, message);
        }
    }
}
