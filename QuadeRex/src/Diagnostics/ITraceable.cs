using System;
using System.Diagnostics;

namespace QuadeRex.Diagnostics;

/// <summary>
/// A trace entry, as kept by <see cref="TraceTailListener"/>.
/// </summary>
public interface ITraceable
{
	string TraceCategory { get; }

	TraceEventType TraceType { get; }

	DateTime TraceTime { get; }

	string TraceContent { get; }
}
