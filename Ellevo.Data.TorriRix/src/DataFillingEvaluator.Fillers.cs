namespace Ellevo.Data.TorriRix
{
    public static partial class DataFillingEvaluator
    {
        /// <summary>
        /// A filler that averages the values around a gap (filled also after the last value).
        /// </summary>
        public interface Average<T> : Filler<T>
        {
        }

        /// <summary>
        /// A filler that interpolates between the values around a gap.
        /// </summary>
        public interface Interpolate<T> : Filler<T>
        {
        }
    }
}
