namespace QuadeRex.Parsing
{
    public enum BinaryOperatorType
    {
        Add,
        Substract,
        Multiply,
        Divide,
        Equal,
        NotEqual,
        LessThan,
        LessThanEqual,
        GreaterThan,
        GreaterThanEqual,
        And,
        Or,
        Dot,
    }
}
