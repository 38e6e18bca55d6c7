/*
 * Wires an intraday handling factory into the history subscription manager and answers text probe
 * requests.
 */
using Ellevo.Connectivity.IpcClient;
using System.Collections.Generic;

namespace Storm
{
    internal class IntradaySubscriptionManager : HistorySubscriptionManager<IntradayHistoryBar>
    {
        public IntradaySubscriptionManager(AsyncServerConnection conn, int compression, ILogger log)
            : base(new IntradayHandlingFactory(conn, compression), log)
        {
        }


        public override IEnumerable<string> Probe(string param)
        {
            // Splitting on single spaces means a doubled space yields an empty token. The third
            // token decides the answer: "a b list" lists every symbol, "a b XYZ" probes XYZ with
            // the full text, and fewer than three tokens get the fixed reply.
            string[] probeSpecificSplitted = param.Split(" ".ToCharArray());
            if (probeSpecificSplitted.Length >= 3)
            {
                string specifier = probeSpecificSplitted[2];

                if (specifier == "list"  /* list symbols */)
                {
                    return ListAllSymbols();
                }
                else if (probeSpecificSplitted.Length >= 3)
                {
                    return ProbeForSymbol(probeSpecificSplitted[2], param);
                }
            }

            return new string[] { "this is where history is made" };
        }
    }
}
