/*
 * Holds two layout manager switches: whether refreshes are timestamped and whether the legacy
 * description formula is used. Default matches the parameterless constructor.
 */
namespace Storm.Layout
{
    public class LayoutManagersConfig : ILayoutManagersConfig
    {
        public LayoutManagersConfig(bool shouldTimeStamp = true, bool useLegacyDescriptionFormula = false) {
            ShouldTimeStampRefresh = shouldTimeStamp;
            UseLegacyDescriptionFormula = useLegacyDescriptionFormula;
        }

        public bool ShouldTimeStampRefresh { get; private set; }
        public bool UseLegacyDescriptionFormula { get; private set; }

        public static LayoutManagersConfig Default { get; } = new LayoutManagersConfig(true, false);
    }
}
