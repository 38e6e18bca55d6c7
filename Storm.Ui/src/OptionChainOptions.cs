/*
 * Plain mutable settings with no validation; AtmCount starts at 0 and each nullable member starts
 * null.
 */
using Ellevo.Data;

namespace Storm.Ui
{
    public class OptionChainOptions
    {
        public int AtmCount { get; set; }
        public double? InterestRate { get; set; }
        public string Description { get; set; }
        public PriceSelection? Underlier { get; set; }
        public PriceSelection? Contract { get; set; }
    }
}
