using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Preferences of the option chain window (the shared ones so far).
    /// </summary>
    public interface IOptionChainPreferences : MutualPreferences
    {
    }
}
