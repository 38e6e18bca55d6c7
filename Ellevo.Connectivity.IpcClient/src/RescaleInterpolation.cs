namespace Ellevo.Connectivity.IpcClient
{
    public enum RescaleInterpolation
    {
        ForwardFill = 0,
        ForwardFillToEnd,
        BackwardFill,
        Linear,
        Cubic
    }
}
