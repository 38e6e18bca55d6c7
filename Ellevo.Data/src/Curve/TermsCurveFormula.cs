/*
 * Holds a terms-based curve formula as read-only properties copied from a
 * TermsCurveFormulaBuilder, which its internal constructor requires. The factory methods create
 * three private kinds of term, symbol, tuple and chain, and expose them only through the Term
 * interface. Callers take a term apart with Match by passing one delegate per kind; each term
 * class calls only the delegate for its own kind. ReplaceName uses Match to rebuild a term of the
 * same kind under a new name.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.Curve
{
    public class TermsCurveFormula
    {
        public IEnumerable<Term> Terms { get; }
        public CurveInterpolation Interpolation { get; }
        public double ErrorTolerance { get; }
        public CurveIsoType IsoType { get; }
        public double? WeekendToPeakRatio { get; }
        public IEnumerable<Tuple<ContractPeriod, RollRule>> RollRules { get; }
        public IEnumerable<Tuple<string, int, bool>> Priorities { get; }
        public int DaysBack { get; }
        public CurveExtrapolation Extrapolation { get; }

        /// <summary>
        /// Terms, RollRules and Priorities must be non-null or ThrowIfNull throws. The other
        /// settings are copied as they are, and the collections are kept by reference rather than
        /// copied.
        /// </summary>
        internal TermsCurveFormula(TermsCurveFormulaBuilder builder)
        {
            ExceptionHelpers.ThrowIfNull(builder, "builder");
            ExceptionHelpers.ThrowIfNull(builder.Terms, "Terms");
            ExceptionHelpers.ThrowIfNull(builder.RollRules, "RollRules");
            ExceptionHelpers.ThrowIfNull(builder.Priorities, "Priorities");
            Terms = builder.Terms;
            Interpolation = builder.Interpolation;
            ErrorTolerance = builder.ErrorTolerance;
            IsoType = builder.IsoType;
            WeekendToPeakRatio = builder.WeekendToPeakRatio;
            RollRules = builder.RollRules;
            Priorities = builder.Priorities;
            DaysBack = builder.DaysBack;
            Extrapolation = builder.Extrapolation;
        }

        public static Term MakeSymbol(int position, string name, bool isActive, double? priceOverride = null)
        {
            return new Symbol(name, position, isActive, priceOverride);
        }

        /// <summary>
        /// Inside this class the name Tuple refers to the nested term class, so this creates a
        /// tuple term. The generic Tuple&lt;...&gt; in the property types still means System.Tuple,
        /// because its arity differs.
        /// </summary>
        public static Term MakeTuple(int position, string name, CurveNodePeriod period, CurveIsoPeriod isoPeriod, bool isActive, double? priceOverride)
        {
            return new Tuple(name, period, isoPeriod, position, isActive, priceOverride);
        }

        public static Term MakeChain(int position, string name, int month)
        {
            return new Chain(name, month, position);
        }

        /// <summary>
        /// Rebuilds a term of the same kind with the new name and the same position. A chain keeps
        /// its month; a symbol or tuple keeps its activity flag and price override, and a tuple
        /// also keeps both periods.
        /// </summary>
        public static Term ReplaceName(Term term, string name)
        {
            return term.Match<Term>((_, isActive, priceOverride) => MakeSymbol(term.Position, name, isActive, priceOverride), (_, period, isoPeriod, isActive, priceOverride) => MakeTuple(term.Position, name, period, isoPeriod, isActive, priceOverride), (_, month) => MakeChain(term.Position, name, month));
        }

        public delegate T SymbolMatcher<T>(string name, bool isActive, double? priceOverride);

        public delegate T TupleMatcher<T>(string name, CurveNodePeriod period, CurveIsoPeriod isoPeriod, bool isActive, double? priceOverride);

        public delegate T ChainMatcher<T>(string name, int month);

        /// <summary>
        /// Every term made by the factory methods is one of the three private classes below, so
        /// Match calls exactly one of its three delegates for such a term.
        /// </summary>
        public interface Term
        {
            int Position { get; }
            string Name { get; }
            T Match<T>(SymbolMatcher<T> symbol, TupleMatcher<T> tuple, ChainMatcher<T> chain);
        }

        private class Symbol : Term
        {
            public string Name { get; }
            public int Position { get; }
            public bool IsActive { get; }
            public double? PriceOverride { get; }

            public Symbol(string name, int position, bool isActive, double? priceOverride)
            {
                Name = name;
                Position = position;
                IsActive = isActive;
                PriceOverride = priceOverride;
            }

            public T Match<T>(SymbolMatcher<T> symbol, TupleMatcher<T> tuple, ChainMatcher<T> chain)
            {
                return symbol(Name, IsActive, PriceOverride);
            }
        }

        private class Tuple : Term
        {
            public string Name { get; }
            public CurveNodePeriod Period { get; }
            public CurveIsoPeriod IsoPeriod { get; }
            public int Position { get; }
            public bool IsActive { get; }
            public double? PriceOverride { get; }

            public Tuple(string name, CurveNodePeriod period, CurveIsoPeriod isoPeriod, int position, bool isActive, double? priceOverride)
            {
                Name = name;
                Period = period;
                IsoPeriod = isoPeriod;
                Position = position;
                IsActive = isActive;
                PriceOverride = priceOverride;
            }

            public T Match<T>(SymbolMatcher<T> symbol, TupleMatcher<T> tuple, ChainMatcher<T> chain)
            {
                return tuple(Name, Period, IsoPeriod, IsActive, PriceOverride);
            }
        }

        /// <summary>
        /// Unlike the other two kinds, a chain has a month but no activity flag or price override,
        /// so ChainMatcher receives only the name and the month.
        /// </summary>
        private class Chain : Term
        {
            public string Name { get; private set; }
            public int Month { get; private set; }
            public int Position { get; private set; }

            public Chain(string name, int month, int position)
            {
                Name = name;
                Month = month;
                Position = position;
            }

            public T Match<T>(SymbolMatcher<T> symbol, TupleMatcher<T> tuple, ChainMatcher<T> chain)
            {
                return chain(Name, Month);
            }
        }
    }
}
