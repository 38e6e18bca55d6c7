namespace QuadeRex.Parsing
{
    /// <summary>
    /// What an alias names: a continuation or a contract.
    /// </summary>
    public enum DeclarationType
    {
        Continuation,
        Contract,
    }
}
