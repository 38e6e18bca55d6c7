/*
 * Holds a symbol string, two integer counts and an options object, each property tagged Saveable.
 */
using QuadeRex;
using Ellevo.Data;

namespace Storm.Layout
{
    public class MoneynessInfo
    {
        [Saveable(SaveType.Shallow)]
        public string SymbolString { get; set; }

        [Saveable(SaveType.Shallow)]
        public int ShowNumberOfContracts { get; set; }

        [Saveable(SaveType.Shallow)]
        public int NumberOfDates { get; set; }

        /// <summary>
        /// Options alone is tagged Deep; the other three are Shallow.
        /// </summary>
        [Saveable(SaveType.Deep)]
        public IInsertQuoteOptions Options { get; set; }
    }
}
