using QuadeRex;
using QuadeRex.Model;
using Ellevo.Data.Curve;
using Ellevo.Connectivity.IpcClient;
using AtsDateTimeUtil = QuadeRex.AtsDateTimeUtil;

namespace Ellevo.Data
{
    public enum HighLowAggregationMethod
    {
        MinMax = 0,
        Average,
    }
}
