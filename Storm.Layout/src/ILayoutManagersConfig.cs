namespace Storm.Layout
{
    public interface ILayoutManagersConfig
    {
        bool ShouldTimeStampRefresh { get; }

        bool UseLegacyDescriptionFormula { get; }
    }
}
