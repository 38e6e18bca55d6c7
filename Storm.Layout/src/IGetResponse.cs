namespace Storm.Layout
{
    /// <summary>
    /// The outcome of a data request.
    /// </summary>
    public interface IGetResponse
    {
        GetResponseStatus Status { get; }

        string StatusDescription { get; }
    }
}
