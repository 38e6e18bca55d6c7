/*
 * Routes text commands to named diagnostic probes. Objects register under a name; Probe reads a
 * command line, picks the probe named by its first space-separated word, passes it the whole line
 * and joins the returned lines with CRLF. The static constructor builds a single shared instance
 * and registers it under "help", whose output is the fixed help list. Unknown names resolve to a
 * NullProbe, so a lookup never yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storm
{
  public class DebugProbe : ICanBeProbed
  {
    /// <summary>
    /// Maps probe names to probes; every method that touches it locks on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string,ICanBeProbed> _probes = new Dictionary<string, ICanBeProbed>();
    static DebugProbe()
    {
      _probe = new DebugProbe();
      _probe.Register();
    }
    public DebugProbe()
    {
    }
    private static DebugProbe _probe;
    public static DebugProbe Instance
    {
      get
      {
        if(_probe == null)
        {
          _probe = new DebugProbe();
          _probe.Register();
        }
        return _probe;
      }
    }

    private readonly string[] _helpstring = new string[]
    {
      //global standard probes
      "list",
      "quotes list",
      "quotes all",
      "quotes /GCL",
      "quotes subs all",
      "quotes subs /GCL",
      "history list",
      "history d list",
      "history w list",
      "history m list",
      "history q list",
      "history y list",
      "history cm list",
      "history d /CL chunks list",
      "history w /GCL chunks dump",
      "history d dumpall",
      "intraday list",
      "intraday 1 list",
      "intraday 5 /GCL chunks list",
      "intraday 5 /GCL chunks dump",
      "sso10000001  <- example SingleSignOn instance",
      "RTD log",
      "conn info",
      "conn reqs",
      "conn reqs ADVISE",
      "conn reqs /GCL",
      "conn reqs $SS",

      //debug probe specific
      "help",
      "clear",
      "",
      "most commands can be appended with a 'count' statement that prints the number of items returned",

    };

    /// <summary>
    /// Copies the keys while holding the lock, so callers can enumerate them after it is released.
    /// </summary>
    public IEnumerable<string> ListProbes()
    {
      lock(_probes)
      {
        return _probes.Keys.ToList();
      }
    }

    /// <summary>
    /// Removes by the probe's own ProbeName, so it only matches an entry registered under that same
    /// name.
    /// </summary>
    public void Unregister(ICanBeProbed probe)
    {
      lock (_probes)
      {
        _probes.Remove(probe.ProbeName);
      }
    }

    public void Register()
    {
      Register("help", this);
    }

    //spit out the helpstring as is, don't pass it to any other probes
    IEnumerable<string> ICanBeProbed.Probe(string param)
    {
      return _helpstring;
    }

    public string ProbeName => "debugprobe";

    public string Probe(string probeparam)
    {
      var paramblocks = probeparam?.Split(" ".ToCharArray());

      if (string.IsNullOrWhiteSpace(probeparam) ||
        paramblocks.Length == 0)
        return string.Empty;

      // A lone "l" is shorthand for "list"; both return the registered names instead of calling a
      // probe.
      if (paramblocks[0].Length > 0 && paramblocks[0][0] == 'l' && paramblocks[0].Trim().Length == 1)
        return string.Join("\r\n", ListProbes());

      if (paramblocks[0].Trim() == "list")
        return string.Join("\r\n", ListProbes());

      // For example, "quotes all count" looks up "quotes", and that probe receives the full line,
      // including "count".
      var result = GetProbe(paramblocks[0].Trim()).Probe(probeparam);

      //if the last parameter is "count", append the number of items returned
      if(paramblocks.Last() == "count")
      {
        // Only List results get the count line; an array result, such as the help list, is joined
        // unchanged.
        var list = result as List<string>;
        if(list != null)
          list.Add("Items: " + list.Count.ToString());
      }

      return string.Join("\r\n", result);
    }

    /// <summary>
    /// Replaces any probe already registered under the same name.
    /// </summary>
    public void Register(string serviceName, ICanBeProbed probed)
    {
      lock (_probes)
      {
        _probes[serviceName] = probed;
      }
    }

    public ICanBeProbed GetProbe(string name)
    {
      lock (_probes)
      {
        ICanBeProbed probe;
        if (_probes.TryGetValue(name, out probe))
          return probe;
        return new NullProbe(name);
      }
    }
  }
}
