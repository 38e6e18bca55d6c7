/*
 * Read-only unit conversion record whose factor alone can be changed after construction.
 */
namespace Storm.Ui
{
    public class UnitConversionDetails
    {
        public UnitConversionDetails(
            string unitCode,
            string conversionUnitCode,
            double? conversionFactor,
            string description)
        {
            UnitCode = unitCode;
            ConversionUnitCode = conversionUnitCode;
            ConversionFactor = conversionFactor;
            Description = description;
        }

        public string UnitCode { get; }
        public string ConversionUnitCode { get; }
        public double? ConversionFactor { get; set; }
        /// <summary>
        /// This is derived on each read, so setting the factor to null disables it and any value,
        /// even zero, enables it.
        /// </summary>
        public bool ConversionFactorEnabled => ConversionFactor != null;
        public string Description { get; }
    }
}
