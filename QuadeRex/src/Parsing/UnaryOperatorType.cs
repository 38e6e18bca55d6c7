namespace QuadeRex.Parsing
{
    public enum UnaryOperatorType
    {
        Negate,
        Not,
    }
}
