using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Helpers to work with and obtain symbol indicators. 
    /// </summary>
    public static partial class QuoteViewDerivations
    {
        /// <summary>
        /// Sign indicator for quote data.
        /// </summary>
        public sealed class SignIndicator : SingleFieldDerivation
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="field"></param>
            public SignIndicator(Field field)
                : base(field)
            {
            }
        }
    }
}
