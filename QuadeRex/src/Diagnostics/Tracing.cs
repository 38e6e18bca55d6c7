/*
 * TraceSources builds TraceSource instances that reuse the process-wide Trace listeners and adds
 * level-named shortcuts for TraceEvent. TraceTailListener records everything routed to it as
 * ITraceable items in a buffer sized by bufferLength and raises NewTrace for each one. Plain text
 * becomes a TraceObject. Objects and format arguments go through MakeTraceable, which keeps
 * existing ITraceable values and proxies the rest.
 */
using System.Diagnostics;

namespace QuadeRex.Diagnostics
{
  public static class TraceSources
  {
    public static TraceSource New(string name)
    {
      // SourceLevels.All means the source's own switch drops no event type.
      var source = new TraceSource(name, SourceLevels.All);
      var collection = source.Listeners;
      foreach (TraceListener listener in Trace.Listeners)
      {
        // A new TraceSource already holds its own DefaultTraceListener, so the global one is
        // skipped and duplicates are avoided. Listeners added to Trace.Listeners later are not
        // copied.
        if ((listener is DefaultTraceListener) || collection.Contains(listener)) continue;
        collection.Add(listener);
      }

      return source;
    }

    /// <summary>
    /// Overloads without an id pass event id 0.
    /// </summary>
    public static void TraceVerbose(this TraceSource source, string message)
    {
      source.TraceEvent(TraceEventType.Verbose, 0, message);
    }
    public static void TraceVerbose(this TraceSource source, int id, string message)
    {
      source.TraceEvent(TraceEventType.Verbose, id, message);
    }
    public static void TraceWarning(this TraceSource source, string message)
    {
      source.TraceEvent(TraceEventType.Warning, 0, message);
    }
    public static void TraceWarning(this TraceSource source, int id, string message)
    {
      source.TraceEvent(TraceEventType.Warning, id, message);
    }
    public static void TraceError(this TraceSource source, string message)
    {
      source.TraceEvent(TraceEventType.Error, 0, message);
    }
    public static void TraceError(this TraceSource source, int id, string message)
    {
      source.TraceEvent(TraceEventType.Error, id, message);
    }
    public static void TraceCritical(this TraceSource source, string message)
    {
      source.TraceEvent(TraceEventType.Critical, 0, message);
    }
    public static void TraceCritical(this TraceSource source, int id, string message)
    {
      source.TraceEvent(TraceEventType.Critical, id, message);
    }

  }


  public class TraceTailListener : TraceListener
  {
    private readonly QuadeRex.Collections.LockingCircularBuffer<ITraceable> _buffer;
    private readonly System.Text.StringBuilder _unfinishedLine;
    public string DefaultCategory { get; }

    public int Count { get { lock (_buffer) { return _buffer.Length; } } }
    public ITraceable this[int index] { get { lock (_buffer) { return _buffer[index]; } } }

    public ITraceable[] ToArray() { lock (_buffer) { return _buffer.ToArray(); } }
    /// <summary>
    /// Raised from Add while _buffer is locked, so handlers run holding the lock and other readers
    /// and writers wait until they return.
    /// </summary>
    public event System.Action<ITraceable> NewTrace;

    public TraceTailListener(int bufferLength, string defaultCategory = "Default") : base()
    {
      DefaultCategory = defaultCategory;
      _buffer = new QuadeRex.Collections.LockingCircularBuffer<ITraceable>(bufferLength);
      _unfinishedLine = new System.Text.StringBuilder();
    }

    public void Clear() { lock(_buffer) { _buffer.Clear(); } }

    private void Add(ITraceable trace)
    {
      lock(_buffer)
      {
        _buffer.Add(trace);
        NewTrace?.Invoke(trace);
      }
    }

    /// <summary>
    /// Text is held until the next WriteLine(string): Write("a"), Write("b"), WriteLine("c")
    /// records one trace "abc".
    /// </summary>
    public override void Write(string message)
    {
      lock(_buffer)
      {
        _unfinishedLine.Append(message);
      }
    }

    public override void WriteLine(string message)
    { 
      if(_unfinishedLine.Length > 0)
      {
        message = _unfinishedLine.Append(message).ToString();
        _unfinishedLine.Clear();
      }

      // Text lines always get Verbose and DefaultCategory.
      Add(new TraceObject(TraceEventType.Verbose, DefaultCategory, message));
    }

    /// <summary>
    /// Unlike Write(string), object writes become a trace immediately instead of buffering.
    /// </summary>
    public override void Write(object o)
    {

      Add(MakeTraceable(o, TraceEventType.Verbose, DefaultCategory));
    }
    public override void Write(object o, string category)
    {
      Add(MakeTraceable(o, TraceEventType.Verbose, category));
    }

    public override void WriteLine(object o)
    {
      Add(MakeTraceable(o, TraceEventType.Verbose, DefaultCategory));
    }
    public override void WriteLine(object o, string category)
    {
      Add(MakeTraceable(o, TraceEventType.Verbose, category));
    }

    /// <summary>
    /// With arguments, the formatted message is recorded once if any argument is not ITraceable.
    /// Each non-string argument is then also added as its own trace. For "{0} {1}" with ("x", 5),
    /// that gives "x 5" plus a proxy for 5. If every argument is ITraceable, the format text is not
    /// recorded. A null argument triggers formatting and becomes a proxy of an empty string.
    /// </summary>
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
    {
      if(args == null || args.Length == 0)
      {
        Add(new TraceObject(eventType, DefaultCategory, format));
        return;
      }

      bool haveString = false;
      foreach(var argument in args)
      {
        if(!(argument is ITraceable))
        {
          haveString = true;
          break;
        }
      }

      if(haveString)
      {
        var content = string.Format(format, args);
        Add(new TraceObject(eventType, DefaultCategory, content));
      }
      foreach (var argument in args)
      {
        if (argument is string) continue;
        Add(MakeTraceable(argument, eventType, DefaultCategory));
      }
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
    {
       base.TraceEvent(eventCache, source, eventType, id);
    }

    /// <summary>
    /// The source name and event id are not kept in the stored trace.
    /// </summary>
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
    {
      Add(new TraceObject(eventType, DefaultCategory, message));
    }

    /// <summary>
    /// Objects that already implement ITraceable are returned as is; everything else, null
    /// included, gets a TraceProxy.
    /// </summary>
    public static ITraceable MakeTraceable(object o, TraceEventType defaultTraceType, string defaultCategory)
    {
      if(o is ITraceable traceable) { return traceable; }
      return TraceProxy.MakeProxy(o, defaultTraceType, defaultCategory);     
    }



  }
}
