using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A default set of fields applicable to alert generation.
    /// </summary>
    public static class AlertsFields
    {
        /// <summary>
        /// Gets a set of fields that satisfies typical needs of an application displaying alert settings to the user.
        /// </summary>
        public static Field DefaultField
        {
            get { return SpecialFields.Legacy.Last;}
        }

        /// <summary>
        /// Gets currently supported set of fields.
        /// </summary>
        public static ReadOnlyArray<Field> AvailableFields { get; } = (ReadOnlyArray<Field>)new Field[] {
            SpecialFields.Legacy.Last,
            SpecialFields.Legacy.PrevLast,
            SpecialFields.Legacy.Bid,
            SpecialFields.Legacy.Ask,
            SpecialFields.Legacy.Open,
            SpecialFields.Legacy.High,
            SpecialFields.Legacy.Low,
            SpecialFields.Legacy.Close,
            SpecialFields.Legacy.MidPoint,
            SpecialFields.Legacy.Volume,
            SpecialFields.Legacy.OpenInterest
        };
    }
}
