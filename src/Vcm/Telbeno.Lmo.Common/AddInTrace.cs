using System;
using System.Diagnostics;

namespace Telbeno.Lmo.Logger
{
    /// <summary>
    /// Writes the add-in's log to <see cref="Trace"/>.
    /// </summary>
    public static class AddInTrace
    {
        /// <summary>
        /// Writes a line to the log.
        /// </summary>
        /// <param name="message">the line</param>
        public static void WriteLine(string message)
        {
            // Output reaches only the listeners registered on Trace, such as the console listener
            // a host adds.
            Trace.WriteLine(message);
        }

        /// <summary>
        /// Writes an exception to the log.
        /// </summary>
        /// <param name="exception">the exception</param>
        public static void WriteException(Exception exception)
        {
            // ToString gives the type, message, stack trace and inner exceptions. The exception
            // must not be null.
            Trace.WriteLine(exception.ToString());
        }
    }
}
