/*
 * The roll rule used as the innermost input of a chain. All instances are equal, hash to 0 and
 * print as empty text, which lets an enclosing rule print without a leading " | ".
 */
using System;

namespace Ellevo.Data.Curve
{
    public class Input : RollRule, IEquatable<Input>
    {
        public override T Accept<T>(RollRuleVisitor<T> visitor)
        {
            return visitor.VisitInput(this);
        }

        public bool Equals(Input other)
        {
            return other != null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Input);
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
