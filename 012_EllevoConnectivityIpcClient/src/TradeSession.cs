namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Trading session of a quote or chain (<c>gv.session</c>).
    /// </summary>
    public enum TradeSession
    {
        Day = 0,
        Overnight = 1,
        Multiple = 2,
        Regular = 3,
        Extended = 4,
        Curb = 5
    }
}
