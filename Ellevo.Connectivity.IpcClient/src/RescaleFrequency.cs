namespace Ellevo.Connectivity.IpcClient
{
    public enum RescaleFrequency
    {
        Minutely = 0,
        Hourly,
        Daily,
        Business,
        Weekly,
        Monthly,
        Quarterly,
        Yearly,

        Annual = Yearly
    }
}
