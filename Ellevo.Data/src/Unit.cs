using System;

using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public class Unit : IWithCode, IWithDescription
    {
        private readonly string _code;
        private readonly string _description;
        private readonly double? _conversionFactor;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="code">Must be unique system-wide</param>
        /// <param name="description">A abstract description.</param>
        /// <param name="conversionFactor">null or value greater than <see cref="double.Epsilon"/></param>
        public Unit(string code, string description, double? conversionFactor)
        {
            _code = code;
            _description = description;
            if (conversionFactor != null && conversionFactor <= double.Epsilon)
            {
                _conversionFactor = null;
                return;
            }
            _conversionFactor = conversionFactor;
        }

        #region IWithCode

        public string Code
        {
            get
            {
                return _code;
            }
        }
        #endregion IWithCode



        #region IWithDescription

        public string Description
        {
            get
            {
                return _description;
            }
        }
        #endregion IWithDescription



        /// <summary>
        /// The conversion factor to convert to the standard unit.
        /// Null indicates no conversion, as the unit is the standard base unit.
        /// </summary>
        public double? ConversionFactor
        {
            get
            {
                return _conversionFactor;
            }
        }




        #region object overrides

        public override bool Equals(object obj)
        {
            if (obj is Unit u)
            {
                return
                    String.Equals(_code, u._code, StringComparison.Ordinal) &&
                    EpsilonCompare.Equals(_conversionFactor, u._conversionFactor, 1e-09);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The conversion factor is compared with a tolerance in Equals, so only the code is hashed.
            return _code == null ? 0 : StringComparer.Ordinal.GetHashCode(_code);
        }
        #endregion object overrides
    }
}
