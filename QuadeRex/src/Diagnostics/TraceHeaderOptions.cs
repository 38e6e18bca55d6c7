using System;

namespace QuadeRex.Diagnostics;

/// <summary>
/// The parts of a trace line's header that <see cref="TimedTextWriterTraceListener"/> writes.
/// </summary>
[Flags]
public enum TraceHeaderOptions
{
	Source = 1,
	EventType = 2,
	Id = 4,
}
