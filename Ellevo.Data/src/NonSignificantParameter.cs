namespace Ellevo.Data
{
    /// <summary>
    /// A parameter that does not change the data of a symbol (a comment, a flag).
    /// </summary>
    public interface NonSignificantParameter : Parameter
    {
    }
}
