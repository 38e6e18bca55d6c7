/*
 * Abstract base for parse-tree nodes. It holds the Pidgin source start and end positions, set
 * through a constructor or later through SetPos, and leaves each subclass to define equality
 * against any IExpr.
 */
using Pidgin;

namespace QuadeRex.Parsing
{
    public abstract class BaseExpr : IExpr
    {
        public Pidgin.SourcePos StartPos { get; set; } = default;
        public SourcePos EndPos { get; set; } = default;

        public void SetPos(SourcePos start, SourcePos end)
        {
            StartPos = start;
            EndPos = end;
        }

        public BaseExpr(SourcePos startPos, SourcePos endPos)
        {
            StartPos = startPos;
            EndPos = endPos;
        }

        public BaseExpr()
        {
        }

        public abstract bool Equals(IExpr other);
    }
}
