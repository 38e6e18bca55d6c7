/*
 * Holds a curve formula as one of two cases, a terms object or a derived string. Each constructor
 * fills only its own field, and callers reach the content only through Match, which hands it to
 * the handler for the case that is set.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.Curve {
    public class CurveFormula {
        private readonly TermsCurveFormula _terms;
        private readonly string _derived;

        public CurveFormula(TermsCurveFormula terms) {
            ExceptionHelpers.ThrowIfNull(terms, nameof(terms));
            _terms = terms;
        }
        public CurveFormula(string derived) {
            ExceptionHelpers.ThrowIfNull(derived, nameof(derived));
            _derived = derived;
        }

        public static CurveFormula Terms(TermsCurveFormula terms) {
            return new CurveFormula(terms);
        }

        public static CurveFormula Derived(string derived) {
            return new CurveFormula(derived);
        }

        public T Match<T>(Func<TermsCurveFormula, T> terms, Func<string, T> derived) {
            // A null _terms is read as the derived case, so only the terms constructor leads to
            // the terms handler.
            if (_terms == null) {
                return derived(_derived);
            } else {
                return terms(_terms);
            }
        }
    }
}
