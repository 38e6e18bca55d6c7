namespace Storm.Ui
{
    /// <summary>
    /// Why a table is refreshed.
    /// </summary>
    public enum RefreshType
    {
        None,
        RefreshStaticData,
        RefreshIntraday,
        AfterUpdate,
        ForceFullRefresh
    }
}
