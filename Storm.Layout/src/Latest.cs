using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
    /// <summary>
    /// Implementation that encapsulates the Latest option.
    /// </summary>
    public sealed class Latest : ICurveDate
    {
        /// <summary>
        /// Singleton instance of the Latest option.
        /// </summary>
        public static Latest Instance { get; } = new Latest();

        private Latest() { }

        /// <summary>
        /// The normalized date string of the option.
        /// </summary>
        public string DateString => "Latest";

        /// <summary>
        /// The string value of the option.
        /// </summary>
        public WithValue DateValue => new StringValue(DateString);

        /// <summary>
        /// The display string of the option.
        /// </summary>
        public string DisplayString => DateString;

        /// <summary>
        /// Returns the same instance as the Latest option is a singleton.
        /// </summary>
        public ICurveDate Clone()
        {
            return Instance;
        }

        /// <summary>
        /// Compares the latest option against the specified other date.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <param name="result">The comparison result.</param>
        public bool TryCompareTo(ICurveDate other, out int result)
        {
            result = 0;
            return (object)other is Latest;
        }
    }
}
