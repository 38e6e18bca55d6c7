/*
 * Holds the last, bid and ask prices of one live quote.
 */
using Ellevo.Connectivity.IpcClient;

namespace Storm {
    internal class LastQuote : SingleLiveObject {
        public double? Last { get; set; }
        public double? Bid { get; set; }
        public double? Ask { get; set; }
    }
}
