/*
 * Parse-tree nodes for references, date ranges, calls, tuples, lists, named arguments and aliases.
 * Every node builds structural equality by recursing into the Equals of its child expressions, so
 * two trees compare equal when their shapes and leaf values match. Source positions play no part
 * in any of these comparisons. FunctionCall is the only class here that works out its own span
 * from its children when no positions are passed.
 */
using Pidgin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// A symbolic reference to a vector in a table
    /// </summary>
    public class Symref : BaseExpr
    {
        public Symref(string name, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Name = name;
        }

        public Symref(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Uses ==, which compares ordinally and keeps case, unlike Identifier; "Rev" and "rev" are
        /// different references here.
        /// </summary>
        public override bool Equals(IExpr other) => other is Symref rhs
                                                         && Name == rhs.Name;
    }

    /// <summary>
    /// Restricts a root expression to a window running from a start month and year to an end month
    /// and year.
    /// </summary>
    public class SymRange : BaseExpr
    {
        /// <summary>
        /// Target expression, tipically either an <see cref="Identifier" /> for a whole table or else a symbolic reference <see cref="Symref"/> for a specific vector in a table
        /// </summary>
        public IExpr Root { get; set; }

        public SymRange(IExpr root, object startMonth, int startYear, object endMonth, int endYear, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Root = root;
            StartMonth = startMonth;
            EndMonth = endMonth;
            StartYear = startYear;
            EndYear = endYear;
        }

        /// <summary>
        /// Leaves both months null and both years 0. Two root-only ranges over equal roots
        /// therefore compare equal.
        /// </summary>
        public SymRange(IExpr root)
        {
            Root = root;
        }

        /// <summary>
        /// Months are typed as object, so any value can be stored. Equality uses object.Equals, so
        /// boxed values compare by value, but values of different types, such as 1 and "1", never
        /// match.
        /// </summary>
        public object StartMonth { get; set; }
        public object EndMonth { get; set; }
        public int StartYear { get; set; }
        public int EndYear { get; set; }

        /// <summary>
        /// Calls Root.Equals directly, so Root must be non-null on this side; the month checks
        /// tolerate null on either side.
        /// </summary>
        public override bool Equals(IExpr other) => other is SymRange rhs &&
                                                          Root.Equals(rhs.Root) &&
                                                          object.Equals(StartMonth, rhs.StartMonth) &&
                                                          object.Equals(EndMonth, rhs.EndMonth) &&
                                                          StartYear == rhs.StartYear &&
                                                          EndYear == rhs.EndYear;
    }

    public class FunctionCall : BaseExpr
    {
        public IExpr Expr { get; }

        /// <summary>
        /// ImmutableArray is a struct. IsEmpty and Last throw on a default, uninitialised array, so
        /// callers must pass an initialised one, even when it is empty.
        /// </summary>
        public System.Collections.Immutable.ImmutableArray<IExpr> Arguments { get; }

        public FunctionCall(IExpr expr, System.Collections.Immutable.ImmutableArray<IExpr> arguments, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Expr = expr;
            Arguments = arguments;
        }

        /// <summary>
        /// Works out the span from the children: it starts at the callee's start and ends at the
        /// last argument's end. With no arguments it ends at the callee's end. For example, callee
        /// 1..3 with arguments ending at 9 gives the span 1..9.
        /// </summary>
        public FunctionCall(IExpr expr, System.Collections.Immutable.ImmutableArray<IExpr> arguments)
        {
            Expr = expr;
            Arguments = arguments;
            SetPos(expr.StartPos, Arguments.IsEmpty ? expr.EndPos : Arguments.Last().EndPos);
        }

        /// <summary>
        /// Arguments must match in count and order, so f(a, b) is not equal to f(b, a).
        /// </summary>
        public override bool Equals(IExpr other) => other is FunctionCall rhs
                                                     && Expr.Equals(rhs.Expr)
                                                     && Arguments.SequenceEqual(rhs.Arguments);
    }

    public class TupleExpr : BaseExpr
    {
        /// <summary>
        /// Elements is lazy and settable. SequenceEqual re-enumerates both sides on every
        /// comparison, so a deferred query here runs again each time.
        /// </summary>
        public IEnumerable<IExpr> Elements { get; set; }

        public TupleExpr(IEnumerable<IExpr> elements, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Elements = elements;
        }

        public TupleExpr(IEnumerable<IExpr> elements)
        {
            Elements = elements;
        }

        /// <summary>
        /// Type-checks before comparing elements, so a TupleExpr and a ListExpr holding the same
        /// elements are never equal.
        /// </summary>
        public override bool Equals(IExpr other) => other is TupleExpr rhs && Elements.SequenceEqual(rhs.Elements);
    }

    public class ListExpr : BaseExpr
    {
        public IEnumerable<IExpr> Elements { get; set; }

        public ListExpr(IEnumerable<IExpr> elements, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Elements = elements;
        }

        public ListExpr(IEnumerable<IExpr> elements)
        {
            Elements = elements;
        }

        public override bool Equals(IExpr other) => other is ListExpr rhs && Elements.SequenceEqual(rhs.Elements);
    }

    /// <summary>
    /// Represents an argument of a function call that takes names. 
    /// Expressed as 
    /// Name=Expression
    /// Example:
    /// order:asc
    /// The actual meaning are function specific.
    /// </summary>
    public class NamedParameter : BaseExpr
    {
        /// <summary>
        /// Value is the argument expression on the right side of the name.
        /// </summary>
        public IExpr Value { get; }

        public string Name { get; }

        public NamedParameter(string name, IExpr value, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Name = name;
            Value = value;
        }

        public NamedParameter(string name, IExpr value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Name.Equals is ordinal and keeps case, and it requires a non-null Name on this side.
        /// </summary>
        public override bool Equals(IExpr other) => other is NamedParameter rhs && Name.Equals(rhs.Name) && Value.Equals(rhs.Value);
    }

    /// <summary>
    /// Reference to a expression with alias.
    /// Corresponds to grammar "expr with alias" + (optional) "&= continuation".
    /// </summary>
    public class AliasRef : BaseExpr
    {
        /// <summary>
        /// The Continuation default is always overwritten by both constructors. The property is
        /// private but still compared in Equals, because members are accessible across instances of
        /// the same class.
        /// </summary>
        private DeclarationType DeclarationType { get; } = DeclarationType.Continuation;

        public AliasRef(IExpr expr, IExpr alias, DeclarationType declType, SourcePos startPos, SourcePos endPos) : base(startPos, endPos)
        {
            Expr = expr;
            Alias = alias;
            DeclarationType = declType;
        }

        public AliasRef(IExpr expr, IExpr alias, DeclarationType declType)
        {
            Expr = expr;
            Alias = alias;
            DeclarationType = declType;
        }

        /// <summary>
        /// Two aliases over the same expression and name differ if their declaration types differ.
        /// </summary>
        public override bool Equals(IExpr other) =>
            other is AliasRef rhs && Expr.Equals(rhs.Expr)
                                       && Alias.Equals(rhs.Alias)
                                       && DeclarationType == rhs.DeclarationType;

        /// <summary>
        /// Expr is settable while Alias is not, so the aliased expression can be replaced after
        /// parsing and the alias stays fixed.
        /// </summary>
        public IExpr Expr { get; set; }

        public IExpr Alias { get; }
    }
}
