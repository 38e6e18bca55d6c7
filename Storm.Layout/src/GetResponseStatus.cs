namespace Storm.Layout
{
    public enum GetResponseStatus
    {
        Ok,
        Fail,

        Success = Ok,
        Error = Fail
    }
}
