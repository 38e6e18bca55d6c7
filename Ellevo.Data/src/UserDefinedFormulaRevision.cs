/*
 * Immutable snapshot of one revision of a user-defined formula; symbol and definition must not be
 * null, while description and author may be.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public class UserDefinedFormulaRevision
    {
        public UserDefinedFormulaRevision(string symbol, string description, string definition, DateTime updateDate, string modifiedBy)
        {
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            ExceptionHelpers.ThrowIfNull(definition, nameof(definition));

            Symbol = symbol;
            Description = description;
            Definition = definition;
            UpdateDateUtc = updateDate;
            // ToLocalTime treats an Unspecified Kind as UTC and leaves a Local value unchanged, so
            // only UTC or unspecified input is shifted.
            UpdateDateLocal = updateDate.ToLocalTime();
            ModifiedBy = modifiedBy;
        }

        public String Symbol { get; }
        public String Description { get; }
        public String Definition { get; }
        public DateTime UpdateDateUtc { get; }
        public DateTime UpdateDateLocal { get; }
        public String ModifiedBy { get; }
    }
}
