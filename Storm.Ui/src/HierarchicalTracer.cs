using System;
using System.Diagnostics;

namespace Storm.Ui
{
    /// <summary>
    /// Traces a named step as a block: its name and an opening brace, what is traced inside indented, then the closing
    /// brace and the time the step took.
    /// </summary>
    internal sealed class HierarchicalTracer : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly string _name;

        public HierarchicalTracer(string name)
        {
            _name = name;
            Trace.TraceInformation(name);
            Trace.TraceInformation("{");
            Trace.Indent();
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            Trace.Unindent();
            Trace.TraceInformation("}");
            Trace.TraceInformation($"{_name}: {_stopwatch.Elapsed.TotalSeconds:0.##} s");
        }
    }
}
