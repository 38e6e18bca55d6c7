namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Binding strength of a condition node, tightest first; a looser operand gets parentheses.
    /// </summary>
    internal enum OperatorPrecedence
    {
        Leaf = 0,
        Comparison,
        And,
        Or
    }
}
