namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Trading session of a quote or chain (<c>gv.session</c>).
    /// </summary>
    public enum TradeSession
    {
        // the numbers of Ellevo.Data's TradingSession, which the connection casts to: 1 = night/Globex, 2 = day
        Overnight = 1,
        Day = 2,
        Curb = 3,
        Extended = 4,
        Multiple = 5,
        Regular = 6
    }
}
