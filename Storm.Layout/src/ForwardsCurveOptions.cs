/*
 * Declares read-only views of a selected symbol for forward curves and matrices. Forward-curve
 * selections carry a start and end ICurveDate, while matrix selections inherit a single string
 * CurveDate and add selected dates.
 */
using System;
using QuadeRex;
using Ellevo.Data;

namespace Storm.Layout
{
    public interface ISelectedForwardCurveSymbol : ISelectedSymbol
    {
        string SelectedField { get; }
        ForwardCurveValueType? SelectedValueType { get; }
        ICurveDate CurveDate { get; }
        ICurveDate CurveDateTo { get; }
    }

    public interface ISelectedSymbolWithDate : ISelectedSymbol
    {
        string CurveDate { get; }
    }

    public interface ISelectedMatrixSymbol : ISelectedSymbolWithDate
    {
        string SelectedField { get; }
        DateTime? SelectedDate { get; }
        Date SelectedForDate { get; }
        ForwardCurveValueType? SelectedValueType { get; }
    }
}
