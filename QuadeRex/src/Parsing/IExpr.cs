using System;
using Pidgin;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// A node of a parsed script, with the span of the source that it was read from.
    /// Nodes are equal when their trees are, wherever they stand in the source.
    /// </summary>
    public interface IExpr : IEquatable<IExpr>
    {
        SourcePos StartPos { get; set; }

        SourcePos EndPos { get; set; }

        void SetPos(SourcePos start, SourcePos end);
    }
}
