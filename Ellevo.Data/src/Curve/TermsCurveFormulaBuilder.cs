/*
 * Mutable counterpart of TermsCurveFormula: set its properties, or copy them from an existing
 * formula, then call Build to get a formula whose properties are read-only.
 */
using System;
using System.Collections.Generic;
using static Ellevo.Data.Curve.TermsCurveFormula;

namespace Ellevo.Data.Curve
{
    public class TermsCurveFormulaBuilder
    {
        public IEnumerable<Term> Terms { get; set; }

        public CurveInterpolation Interpolation { get; set; }

        public double ErrorTolerance { get; set; }

        public CurveIsoType IsoType { get; set; }

        public double? WeekendToPeakRatio { get; set; }

        public IEnumerable<Tuple<ContractPeriod, RollRule>> RollRules { get; set; }

        public IEnumerable<Tuple<string, int, bool>> Priorities { get; set; }

        public int DaysBack { get; set; }

        public CurveExtrapolation Extrapolation { get; set; }

        public TermsCurveFormulaBuilder()
        {
        }

        /// <summary>
        /// Copies all nine settings so that some can be changed before Build; the collections are
        /// shared by reference with the source formula.
        /// </summary>
        public TermsCurveFormulaBuilder(TermsCurveFormula curve)
        {
            Terms = curve.Terms;
            Interpolation = curve.Interpolation;
            ErrorTolerance = curve.ErrorTolerance;
            IsoType = curve.IsoType;
            WeekendToPeakRatio = curve.WeekendToPeakRatio;
            RollRules = curve.RollRules;
            Priorities = curve.Priorities;
            DaysBack = curve.DaysBack;
            Extrapolation = curve.Extrapolation;
        }

        /// <summary>
        /// Throws if Terms, RollRules or Priorities is still null, which is their value after the
        /// parameterless constructor.
        /// </summary>
        public TermsCurveFormula Build()
        {
            return new TermsCurveFormula(this);
        }
    }
}
