namespace Storm.Ui
{
    /// <summary>
    /// What <see cref="IConfigurableEquatablePreferences.ConfigurableEquals"/> leaves out of a comparison.
    /// </summary>
    internal enum EqualityCheckFilter
    {
        /// <summary>The momentum chart's drop-down choice, which tables of versions before 1.19 resolved differently.</summary>
        OptionsMomentumDropDownChanged
    }
}
