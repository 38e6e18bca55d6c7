using System.Collections.Generic;

namespace Storm
{
    /// <summary>
    /// A service that answers the debug probe's text commands.
    /// </summary>
    public interface ICanBeProbed
    {
        string ProbeName { get; }

        IEnumerable<string> Probe(string param);

        void Register();
    }
}
