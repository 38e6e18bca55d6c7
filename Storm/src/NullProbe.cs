/*
 * Stands in for an unregistered probe name: Probe echoes the request and reports that no probe
 * exists for it, and Register does nothing.
 */
using System.Collections.Generic;

namespace Storm
{
  public class NullProbe : Storm.ICanBeProbed
  {
    public NullProbe(string badName)
    {
      _nosuchthing = badName;
    }
    public IEnumerable<string> Probe(string param)
    {
      return new List<string>() { ProbeName + ": " + param, "-----", "no probe for: " + param };
    }
    public string ProbeName => "no probe for " + _nosuchthing;

    private string _nosuchthing;
    public void Register()
    {
    }
  }
}
