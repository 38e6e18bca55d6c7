using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Walks the bars of a combined curve series; at each position it reads the current bar's fields itself.
    /// </summary>
    internal interface ICombinedCurveIterator : Iterator<FieldReader>, FieldReader
    {
    }
}
