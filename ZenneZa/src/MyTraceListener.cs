/*
 * Sends trace output to a fixed log file, appending each message; WriteLine adds a newline, then
 * calls Write.
 */
using System.IO;
using System.Diagnostics;

namespace ZenneZa
{
    public class MyTraceListener: TraceListener
    {
        public override void Write(string message)
        {
            // Each call opens, appends and closes the file, creating it if absent.
            File.AppendAllText(@"d:\TelviZa 3442.log", message);
        }

        public override void WriteLine(string message)
        {
            Write(message + System.Environment.NewLine);
        }
    }
}
