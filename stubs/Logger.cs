// Stand-in for the host program's logging: each trace is one line on standard error.
namespace Genetec.Diagnostics.Logging
{
    public enum LogLevel
    {
        Debug,
        Error
    }
}

namespace Genetec.Plugins.CommonEx.Diagnostics
{
    using System;
    using Genetec.Diagnostics.Logging;

    public class Logger
    {
        public void TraceDebug(string message)
        {
            Write(LogLevel.Debug, message);
        }

        public void TraceError(Exception exception, string message)
        {
            Write(LogLevel.Error, message + ": " + exception);
        }

        private static void Write(LogLevel level, string message)
        {
            Console.Error.WriteLine("[" + level + "] " + message);
        }
    }
}
