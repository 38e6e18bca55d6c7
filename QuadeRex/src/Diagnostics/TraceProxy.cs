/*
 * Presents any object as an ITraceable. MakeProxy looks up, per runtime type, compiled getters for
 * properties named TraceCategory, TraceType, TraceTime and TraceContent. It then reads category,
 * type and time once and keeps them. Content is read from the target on every TraceContent access.
 * Getters are built with DynamicMethod IL and cached in a static dictionary guarded by a lock.
 * Missing properties fall back to the caller's defaults, the current time, enumeration or
 * ToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace QuadeRex.Diagnostics
{
  internal class TraceProxy : ITraceable
  {
    /// <summary>
    /// A null field means the type has no public property with that name and return type, or no
    /// public getter for it.
    /// </summary>
    private class TraceableFunctions
    {
      public Func<object, string> GetCategoryFunc;
      public Func<object, string> GetContentFunc;
      public Func<object, TraceEventType> GetTypeFunc;
      public Func<object, DateTime> GetTraceTimeFunc;
    }
    
    /// <summary>
    /// Shared by all proxies and keyed by exact runtime type; entries are never removed, and every
    /// access happens under a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<Type, TraceableFunctions> __functionsCache = new Dictionary<Type, TraceableFunctions>();
    private readonly object _target;
    private readonly Func<object, string> _contentFunc;
    private readonly Func<object, string> _toString;

    public string TraceCategory { get; }
    public TraceEventType TraceType { get; }
    public DateTime TraceTime { get; }
    public bool HaveExtendedContent { get; }

    private TraceProxy(object target, TraceEventType traceType, string category, DateTime traceTime,Func<object, string> contentFunc)
    {
      _target = target;
      TraceType = traceType;
      TraceCategory = category;
      TraceTime = traceTime;
      // Content source priority: the type's own TraceContent property, then item enumeration for
      // IEnumerable targets, then plain ToString. Only the ToString fallback reports no extended
      // content.
      if (contentFunc != null)
      {
        _contentFunc = contentFunc;
        HaveExtendedContent = true;
      }
      else
      {
        if (_target is IEnumerable)
        {
          _contentFunc = UnwrapEnumerable;
          HaveExtendedContent = true;
        }
        else
        {
          _contentFunc = CallToString;
          HaveExtendedContent = false;
        }
      }

      // Looks for the public parameterless ToString; if it is still object's, the type has no
      // override, so the proxy prints the type name plus a structural dump instead of the bare
      // type name.
      var toStrMethod = _target.GetType().GetMethod("ToString", BindingFlags.Instance | BindingFlags.Public, null, CallingConventions.Standard, Type.EmptyTypes, null);
      if ((toStrMethod != null) && (toStrMethod.DeclaringType == typeof(object)))
      {
        _toString = UnwrapObject;
      }
      else
      {
        _toString = CallToString;
      }
    }

    public string TraceContent { get { return _contentFunc(_target); } }

    public override string ToString()
    {
      return _toString(_target);
    }

    public static TraceProxy MakeProxy(object target, TraceEventType defaultTraceType, string defaultCategory)
    {
      // Null targets become an empty string so GetType and the later ToString calls have an
      // object.
      target ??= string.Empty;
      var targetType = target.GetType();
      var traceableFunc = GetFunctions(targetType);

      var contentCategory = (traceableFunc.GetCategoryFunc != null) ? traceableFunc.GetCategoryFunc(target) : defaultCategory;
      var contentType = (traceableFunc.GetTypeFunc != null) ? traceableFunc.GetTypeFunc(target) : defaultTraceType;
      // Without a TraceTime property the time is taken when the proxy is created, in local time.
      var tracetime = (traceableFunc.GetTraceTimeFunc != null) ? traceableFunc.GetTraceTimeFunc(target) : DateTime.Now;

      return new TraceProxy(target, contentType, contentCategory, tracetime, traceableFunc.GetContentFunc);
    }

    private static string CallToString(object o)
    {
      return o.ToString();
    }

    private static string UnwrapObject(object o)
    {
      return o.GetType().Name + " " + DebuggingHelper.ToStructuralString(o, ", ");
    }

    private static string UnwrapEnumerable(object o)
    {

      var sb = new System.Text.StringBuilder();
      var enumerable = (o as System.Collections.IEnumerable);
      if (enumerable != null)
      {
        // Each item becomes "index : item" on its own line, e.g. ["a", "b"] gives "0 : a" and "1 :
        // b"; a null item yields "2 : ".
        var idx = 0;
        foreach (var item in enumerable)
        {
          sb.AppendLine($"{idx++} : {item}");
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// Compiles a delegate that casts its object argument to target and calls the getter virtually.
    /// It returns null when there is no public property with exactly this name and return type, or
    /// when it has no public getter.
    /// </summary>
    private static Func<object, T> TryMakePropertyCallFunc<T>(Type target, string propertyName)
    {
      var returnType = typeof(T);
      var propInfo = target.GetProperty(propertyName, returnType);
      if (propInfo == null) return null;
      
      var invokeMethod = propInfo.GetGetMethod();
      if (invokeMethod == null) return null;

      var invoker = new DynamicMethod($"propertyCall_{returnType.Name}", returnType, new[] { typeof(object) }, true);

      var il = invoker.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Castclass, target);
      il.EmitCall(OpCodes.Callvirt, invokeMethod, null);
      il.Emit(OpCodes.Ret);
      
      return (Func<object, T>)invoker.CreateDelegate(typeof(Func<object, T>));
    }


    private static TraceableFunctions GetFunctions(Type targetType)
    {
      TraceableFunctions functions;
      // Lookup and building share one lock, so each type's getters are compiled once and
      // concurrent callers for a new type wait.
      lock (__functionsCache)
      {
      if(__functionsCache.TryGetValue(targetType, out functions))
      {
        return functions;
      }
      functions = new TraceableFunctions
      {
        GetCategoryFunc = TryMakePropertyCallFunc<string>(targetType, "TraceCategory"),
        GetTypeFunc = TryMakePropertyCallFunc<TraceEventType>(targetType, "TraceType"),
        GetTraceTimeFunc = TryMakePropertyCallFunc<DateTime>(targetType, "TraceTime"),
        GetContentFunc = TryMakePropertyCallFunc<string>(targetType, "TraceContent")
      };

      __functionsCache.Add(targetType, functions);
      return functions;
      }
    }
  }
}
