using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Preferences that compare with others leaving out what a filter names (<see cref="Utilities.CheckTableIntegrity"/>).
    /// </summary>
    internal interface IConfigurableEquatablePreferences
    {
        bool ConfigurableEquals(IPreferences other, EqualityCheckFilter filter);
    }
}
