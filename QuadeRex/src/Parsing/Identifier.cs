/*
 * Name-reference nodes. Identifier carries one name and UdfIdentifier carries a name plus an
 * optional namespace. Both compare their text ignoring case.
 */
using Pidgin;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// A symbolic reference to a table
    /// </summary>
    public class Identifier : BaseExpr
    {
        public Identifier(string name, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Name = name;
        }

        public Identifier(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// string.Compare with ignoreCase true makes "Sales" and "SALES" equal, so lookups keyed on
        /// these nodes must also ignore case.
        /// </summary>
        public override bool Equals(IExpr other) => other is Identifier rhs && 0 == string.Compare(Name, rhs.Name, true);
    }

    public class UdfIdentifier : BaseExpr
    {
        public UdfIdentifier(string name, string ns, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Name = name;
            Namespace = ns;
        }

        public UdfIdentifier(string name, string ns)
        {
            Name = name;
            Namespace = ns;
        }

        public string Name { get; }

        public string? Namespace { get; }

        /// <summary>
        /// Name and namespace both ignore case; string.Compare treats two nulls as equal and null
        /// as less than any string, so a null namespace matches only another null namespace.
        /// </summary>
        public override bool Equals(IExpr other) => other is UdfIdentifier rhs && 0 == string.Compare(Name, rhs.Name, true) && 0 == string.Compare(Namespace, rhs.Namespace, true);
    }
}
