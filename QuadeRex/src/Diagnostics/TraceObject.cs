/*
 * Trace entry that carries a fixed extended text given at construction.
 */
using System.Diagnostics;

namespace QuadeRex.Diagnostics
{
  internal class TraceObject : BaseTraceObject
  {
    public TraceObject(TraceEventType eventType, string category, string content, string extendedContent = null, System.DateTime? traceTime = null) : base(eventType, category, content, traceTime)
    {
      ExtendedContent = extendedContent;
    }
    
    protected override string ExtendedContent { get; }
    /// <summary>
    /// Both null and an empty string count as having no extended content.
    /// </summary>
    public override bool HaveExtendedContent { get { return !string.IsNullOrEmpty(ExtendedContent); } }
  }
}
