// Stand-in for the maker's ClassLib event logger (not the real one): writes to the trace listeners.
using System;
using System.Diagnostics;

namespace ClassLib.EventLogger
{
    public class EventLogger
    {
        public static EventLogger Logger { get; } = new EventLogger();

        public void LogErrorEvent(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }

        public void LogWarningEvent(string source, string message)
        {
            Trace.TraceWarning(source + ": " + message);
        }
    }
}
