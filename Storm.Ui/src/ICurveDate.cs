/*
 * Contract for an object that exposes its date as a string.
 */
namespace Storm.Ui
{
    public interface ICurveDate
    {
        string DateString { get; }
    }
}
