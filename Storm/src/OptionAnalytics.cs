/*
 * Extends Quote with an optional AtmIndex and CallPut value, both settable only during
 * initialization and printed by ToString next to the strike.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data.TorriRix;
using CallPut = Ellevo.Connectivity.IpcClient.CallPut;

namespace Storm {
    public sealed class OptionAnalytics : Quote {
        public int? AtmIndex { get; init; } = default;
        public CallPut? CallPut { get; init; } = default;
        public override string ToString() {
            return string.Format("[{0}] index: {1} strike: {2}", CallPut, AtmIndex, Strike);
        }
    }
}
