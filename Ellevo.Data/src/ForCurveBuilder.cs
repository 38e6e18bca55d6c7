namespace Ellevo.Data
{
    /// <summary>
    /// Describes a symbol that is capable of providing data viable for use as a data source for CurveBuilder.
    /// </summary>
    public interface ForCurveBuilder
    {
        /// <summary>
        /// Specifies if symbol can be used as a source for CurveBuilder.
        /// </summary>
        bool CurveBuilderViable { get; }
    }
}
