using QuadeRex;

namespace Ellevo.Data
{
    public static partial class QuoteViewDerivations
    {
        /// <summary>
        /// Tick indicator for quote data
        /// </summary>
        public sealed class TickIndicator : SingleFieldDerivation
        {
            public Field BaseField { get; }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="field"></param>
            public TickIndicator(Field field, Field baseField = null) : base(field)
            {
                this.BaseField = baseField;
            }
        }
    }
}
