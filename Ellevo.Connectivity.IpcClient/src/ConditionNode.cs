using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Stores data about a node in a condition, used to restore proper logic operator precedence
    /// when generating a condition from an expression
    /// </summary>
    internal struct ConditionNode
    {
        public readonly string Value;
        public readonly OperatorPrecedence Type;

        public ConditionNode(string value, OperatorPrecedence type)
        {
            Value = value;
            Type = type;
        }
    }
}
