using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The failures of every address a request was tried on.
    /// </summary>
    public class CumulativeErrorMessage : ErrorMessage
    {
        public CumulativeErrorMessage(IEnumerable<Tuple<Uri, Exception>> failures)
        {
            Failures = failures?.ToList() ?? new List<Tuple<Uri, Exception>>();
        }

        public IReadOnlyList<Tuple<Uri, Exception>> Failures { get; }

        public override string ToString()
            => string.Join(Environment.NewLine, Failures.Select(f => $"{f.Item1}: {f.Item2?.Message}"));
    }
}
