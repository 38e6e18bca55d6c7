namespace Storm.Types
{
    public enum TreeNodeType
    {
        WebService = 0,
        WebMethod = 1,
        Argument = 2,
    }
}
