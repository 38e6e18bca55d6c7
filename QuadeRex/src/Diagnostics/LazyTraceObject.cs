/*
 * Trace entry whose extended text is produced on demand by a supplied delegate instead of being
 * stored.
 */
using System;
using System.Diagnostics;

namespace QuadeRex.Diagnostics
{
  internal class LazyTraceObject : BaseTraceObject
  {
    private readonly System.Func<string> _resolver;
    public LazyTraceObject(TraceEventType eventType, string category, string content, System.Func<string> resolver, DateTime? traceTime = null) : base(eventType, category, content, traceTime)
    {
      _resolver = resolver;
    }
    public override bool HaveExtendedContent { get { return (_resolver != null); } }
    /// <summary>
    /// The resolver runs again on every read, so the text is not cached and can change between
    /// reads.
    /// </summary>
    protected override string ExtendedContent { get { return _resolver.Invoke(); } }
  }
}
