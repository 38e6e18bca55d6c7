using System.Collections.Generic;

namespace QuadeRex.Parsing
{
    public partial class Constant<T>
    {
        public override bool Equals(IExpr other) =>
            other is Constant<T> rhs && EqualityComparer<T>.Default.Equals(Value, rhs.Value);
    }
}
