using System.IO;
using System.Diagnostics;

namespace ZenneZa
{
    public class MyTraceListener: TraceListener
    {
        public override void Write(string message)
        {
            // Only Write output is kept; WriteLine calls, which this library uses for every trace,
            // are dropped.
            File.AppendAllText(@"d:\TelviZa 3442.log", message);
        }

        public override void WriteLine(string message)
        {
        }
    }
}
