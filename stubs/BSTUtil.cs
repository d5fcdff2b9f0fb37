// Stand-in for the board libraries' trace log (BSTUtil), which can't be had here: BSTTraceLog writes
// its lines to System.Diagnostics.Trace, so any trace listener the host sets up receives them.
using System.Diagnostics;

namespace BSTUtil
{
    /// <summary>
    /// Writes log lines to the trace output.
    /// </summary>
    public static class BSTTraceLog
    {
        /// <summary>
        /// The trace level callers test before they write; it starts at Info, so TraceInfo is true.
        /// </summary>
        public static readonly TraceSwitch Sm_TraceLevelSwitch =
            new TraceSwitch("BSTTraceLog", "Trace level of the board libraries", "Info");

        /// <summary>
        /// Writes a line to the trace output.
        /// </summary>
        /// <param name="message">Text to write.</param>
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        /// <summary>
        /// Writes a line to the trace output when the condition is true.
        /// </summary>
        /// <param name="condition">Whether to write.</param>
        /// <param name="message">Text to write.</param>
        public static void WriteLineIf(bool condition, string message)
        {
            Trace.WriteLineIf(condition, message);
        }
    }
}
