/*
 * Declares an ExceptionArgs subtype for curve formula errors that carries no data of its own.
 */
using QuadeRex;

namespace Ellevo.Data.Curve
{
    public class CurveFormulaExceptionArgs : ExceptionArgs
    {
        public CurveFormulaExceptionArgs()
        {
        }
    }
}
