/*
 * Orders BindableQuote rows by a user-chosen list of sort columns, using an expression-tree
 * comparer that is compiled on demand and cached until the sort list changes. The public mutators
 * edit the column list, then drop the cached delegate and raise QuoteSortOrderChanged with the
 * current columns. Compare first checks IsStable on both quotes, then builds a delegate that
 * chains one comparer per column, optionally adds the implicit last column, and falls back to the
 * Id difference. Per-column comparers come from a static cache keyed by name. They are built
 * either from a public property declared on BindableQuote or from a typed field looked up on a
 * sample quote, and nullable doubles use an epsilon comparer that treats null as zero.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Reflection;
using Ellevo.Data;
using Ellevo.Windows.Native; 

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// SortColumns is handed the comparer's own list rather than a copy, so handlers that keep it
    /// will see later edits to the sort order.
    /// </summary>
    public class QuoteSortOrderChangedEventArgs : EventArgs
    {
        public IEnumerable<ColumnSortOrder> SortColumns { get; private set; }

        public QuoteSortOrderChangedEventArgs(IEnumerable<ColumnSortOrder> sortColumns)
        {
            SortColumns = sortColumns;
        }
    }

    public class BindableQuoteComparer : IComparer<BindableQuote>
    {
        /// <summary>
        /// Column id that CanCompareBySymbolNameOnly matches against to decide whether unstable
        /// quotes may still go through the full comparison.
        /// </summary>
        private readonly string _symbolColumnId;
        /// <summary>
        /// Declared nullable, but the constructor always assigns it; the mutators still guard
        /// against null before use.
        /// </summary>
        private List<ColumnSortOrder>? _sortByColumns;

        public BindableQuoteComparer(string symbolColumnId, IEnumerable<ColumnSortOrder>? sortByColumns = null)
        {

            _symbolColumnId = symbolColumnId ?? throw new ArgumentNullException(nameof(symbolColumnId));

            // This should remain initialized
            _sortByColumns = new List<ColumnSortOrder>();


            // Stay at sane defaults if no sort defined.
            // This is not really initialized though.
            if (sortByColumns != null)
            {
                // An empty sequence still marks the comparer initialized, while a null argument
                // leaves IsInitialized false with an empty list.
                _sortByColumns.AddRange(sortByColumns);
                _isInitialized = true;
            }
        }

        public event QuoteSortOrderChangedEventHandler? QuoteSortOrderChanged;

        private void RaiseSortOrderChangedEvent()
        {
            QuoteSortOrderChanged?.Invoke(
                this,
                new QuoteSortOrderChangedEventArgs(SortColumns));
        }

        /// <summary>
        /// Clearing _comparer before raising the event forces the next Compare to recompile against
        /// the new columns, so handlers that re-sort immediately get the new order.
        /// </summary>
        private void OnSortOrderChanged()
        {
            _comparer = null;
            RaiseSortOrderChangedEvent();
        }

        /// <summary>
        /// Any value other than Ascending maps to Ascending.
        /// </summary>
        private ListSortDirection ToggleDirection(ListSortDirection direction)
        {
            return direction == ListSortDirection.Ascending
              ? ListSortDirection.Descending
              : ListSortDirection.Ascending;
        }

        /// <summary>
        /// False for an empty list as well as for a null one.
        /// </summary>
        public bool IsSorting => _sortByColumns != null && _sortByColumns.Any();
        public int Count => _sortByColumns?.Count ?? 0;

        /// <summary>
        /// Appended as the final key when its ColumnId is non-empty and not already listed. It is
        /// also the column CanCompareBySymbolNameOnly checks when the list is empty. Setting it
        /// does not reset the cached comparer.
        /// </summary>
        public ColumnSortOrder ImplicitLastSortColumn { get; set; }
        public IEnumerable<ColumnSortOrder> SortColumns => _sortByColumns;

        private bool _isInitialized;
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Linear search returning the first match and its index, or (-1, null) when the id is not
        /// listed.
        /// </summary>
        public (int idx, ColumnSortOrder? columnSortOrder) TryGetColumn(string columnId)
        {
            int count = _sortByColumns?.Count ?? 0;
            for (int idx = 0; idx < count; idx++)
            {
                ColumnSortOrder entry = _sortByColumns![idx];
                if (entry.ColumnId == columnId)
                    return (idx, entry);
            }

            return (-1, null);
        }

        /// <summary>
        /// Replaces the whole list in one step and raises a single change event; an empty input
        /// leaves IsSorting false.
        /// </summary>
        public void SortByColumns(IEnumerable<ColumnSortOrder> sortBy)
        {
            _isInitialized = true;
            if (_sortByColumns != null)
            {
                _sortByColumns.Clear();
                _sortByColumns.AddRange(sortBy);
            }
            else
                _sortByColumns = new List<ColumnSortOrder>(sortBy);
            OnSortOrderChanged();
        }

        /// <summary>
        /// A column already listed has its direction flipped; otherwise the given entry is added
        /// with its own direction. For example, [A asc, B desc] with B toggled becomes [A asc, B
        /// asc], or just [B asc] when removeAllExisting is true.
        /// </summary>
        public ColumnSortOrder AddOrToggleSortByColumn(ColumnSortOrder sortBy, bool removeAllExisting)
        {
            _isInitialized = true;
            if (_sortByColumns == null)
                _sortByColumns = new List<ColumnSortOrder>();

            var idxColumn = _sortByColumns.FindIndex(x => x.ColumnId == sortBy.ColumnId);
            if (idxColumn < 0)
                return AddSortColumn(sortBy, removeAllExisting);

            return ToggleColumnSortDirection(idxColumn, removeAllExisting);
        }

        /// <summary>
        /// Duplicates are avoided only because the caller has already checked FindIndex.
        /// </summary>
        private ColumnSortOrder AddSortColumn(ColumnSortOrder sortBy, bool removeAllExisting)
        {
            if (removeAllExisting)
                _sortByColumns!.Clear();

            _sortByColumns!.Add(sortBy);

            OnSortOrderChanged();
            return sortBy;
        }

        private ColumnSortOrder ToggleColumnSortDirection(int idxColumn, bool removeAllExisting)
        {
            // The entry is fetched, changed and stored back, at its index or as the sole entry, so
            // the list keeps the toggled direction.
            ColumnSortOrder column = _sortByColumns![idxColumn];
            column.Direction = ToggleDirection(column.Direction);

            if (removeAllExisting)
            {
                _sortByColumns.Clear();
                _sortByColumns.Add(column);
            }
            else
            {
                _sortByColumns[idxColumn] = column;
            }

            OnSortOrderChanged();
            return column;
        }

        /// <summary>
        /// Returns false without raising the event when the column is absent.
        /// </summary>
        public bool RemoveSortByColumn(string columnId)
        {
            if (_sortByColumns == null)
                return false;

            var idxColumn = _sortByColumns.FindIndex(x => x.ColumnId == columnId);
            if (idxColumn < 0)
                return false;

            _sortByColumns.RemoveAt(idxColumn);

            OnSortOrderChanged();
            return true;
        }

        /// <summary>
        /// Raises the change event even when the list was already empty.
        /// </summary>
        public void ClearSortOrder()
        {
            _sortByColumns!.Clear();
            OnSortOrderChanged();
        }

        /// <summary>
        /// The quotes serve only as samples for resolving each column's comparer. The flag is false
        /// when any column could not be resolved; the delegate is still returned, with those
        /// columns left out. The compiled delegate walks the columns in order, returns the first
        /// non-zero result (negated for non-ascending columns), and otherwise returns the Id
        /// difference.
        /// </summary>
        private (bool useComparer, Func<BindableQuote?, BindableQuote?, int>? comparer) CompileCompareMethod(params BindableQuote?[] bQuotes)
        {
            var pBq1 = Expression.Parameter(typeof(BindableQuote));
            var pBq2 = Expression.Parameter(typeof(BindableQuote));

            var pCompareResult = Expression.Variable(typeof(int));

            // A compare function must set the result to 0 if two objects are equal and set the value to a negative value or positive value to indicate inequality.
            // var result = 0 / assign zero to the result variable

            var statements = new List<Expression>();
            // Starting at zero lets the reference-equality branch return 0.
            statements.Add(Expression.Assign(pCompareResult, Expression.Constant(0)));


            // Label that defines the values returned by the IComparer<T> implementation
            var labelReturn = Expression.Label(typeof(int));

            // Add the label definition at the end of the expression block.
            var labelExpressionReturn = Expression.Label(labelReturn, pCompareResult);


            // If no sort column is defined, comparing is not possible.
            Expression<Func<bool>> exprIsNotSorting = () => IsSorting == false;


            // if (IsSorting == false) throw new InvalidOperationException()

            // A conditional if block.
            var ifExprThrowIfNotSorting = Expression.IfThen(
                        Expression.Invoke(exprIsNotSorting),
                        Expression.Throw(Expression.Constant(new InvalidOperationException())));

            // The check reads IsSorting each time the delegate runs, and it precedes the reference
            // test. With an empty sort list every call therefore throws, identical references
            // included, even when ImplicitLastSortColumn is set.
            statements.Add(ifExprThrowIfNotSorting);



            // Check whether the two object references are equal (i.e. the same reference, not equals() is required)

            // if (bQuote1 == bQuote2) return 0: compare whether the objects are the same

            // An expression that tests for equality.
            var referenceEqualsExpression = typeof(object).GetMethod("ReferenceEquals");

            // Create the decision tree for the result calculation
            var ifExprEqualObjectReferencesReturnZero = Expression.IfThen(
                        Expression.Call(referenceEqualsExpression, pBq1, pBq2),
                        Expression.Return(labelReturn, pCompareResult));

            // A conditional if block.
            statements.Add(ifExprEqualObjectReferencesReturnZero);



            // A classical and block contains assignment and if check:
            // result = comparer(quote1, quote2)
            // if (result != 0) return result if (SortDirection = Ascending) : return -result


            // Append the implicit sort column if the user requires in the configuration.
            // It makes from a simple one column sort a two column sort since the second column is always set in addition.

            // Add the implicit sorter at end of the list if enabled
            bool addImplicitLastSortColumn =
                !string.IsNullOrEmpty(ImplicitLastSortColumn.ColumnId) &&
                string.IsNullOrEmpty(_sortByColumns.FirstOrDefault(s => s.ColumnId == ImplicitLastSortColumn.ColumnId).ColumnId);


            // Stays true only if each column finds a comparer from at least one non-null sample
            // quote; the implicit column is added only if its id is set and absent from the list,
            // so it is never applied twice.
            bool isComparerInitialized = true;
            foreach (var column in _sortByColumns.AppendIf(addImplicitLastSortColumn, ImplicitLastSortColumn))
            {
                Func<BindableQuote, BindableQuote, int>? columnComparer = null;
                // Samples are tried in order and the first one that yields a comparer wins; if
                // both quotes are null, no comparer is found.
                foreach (var bQuote in bQuotes)
                {
                    if (bQuote == null)
                        continue;

                    columnComparer = GetColumnComparer(bQuote, column.QuoteProperty);
                    if (columnComparer != null)
                        break;
                }

                if (columnComparer == null)
                {
                    // The column is left out of this delegate, and the false flag stops Compare
                    // from caching it, so later calls retry with other quotes.
                    isComparerInitialized = false;
                    continue;
                }

                // columnComparer is declared inside the loop body, so each column's lambda
                // captures its own comparer.
                Expression<Func<BindableQuote, BindableQuote, int>> propExpr = (x, y) => columnComparer(x, y);

                statements.Add(Expression.Assign(pCompareResult, Expression.Invoke(propExpr, pBq1, pBq2)));


                // if (result != 0) return result

                ExpressionType expressionCompare;
                // Both directions use the same result != 0 test; only the value returned differs
                // below.
                switch (column.Direction)
                {
                    case ListSortDirection.Ascending:
                        expressionCompare = ExpressionType.NotEqual;
                        break;
                    default:
                        expressionCompare = ExpressionType.NotEqual;
                        break;
                }

                // Negate the result (i.e. 0 - result) if the sort direction is descending, otherwise return the result as is.
                Expression exprSortResult;
                // For example, a column comparer result of 1 under a descending column returns -1,
                // placing the larger value first. Any direction other than Ascending is treated as
                // descending.
                switch (column.Direction)
                {
                    case ListSortDirection.Ascending:
                        exprSortResult = pCompareResult;
                        break;
                    default:
                        exprSortResult = Expression.Negate(pCompareResult);
                        break;
                }

                // Create decision tree for the result calculation which quits on two values containing something.
                var ifExprNotEqualWithCompareResult = Expression.IfThen(
                        Expression.MakeBinary(expressionCompare, pCompareResult, Expression.Constant(0)),
                        Expression.Return(labelReturn, exprSortResult));

                statements.Add(ifExprNotEqualWithCompareResult);
            }



            // No diverence until here. result is 0, otherwise there would be an early termination. No other sort column applys.
            // Fallback is BindableQuote.Id.


            // result = pBq1.Id - pBq2.Id;
            // An expression that returns Id values set to the left and right value.
            Expression<Func<BindableQuote, int>> getIdFieldFunc = (q) => q.Id;

            // Subtract right id from left id field.
            statements.Add(Expression.Assign(pCompareResult, Expression.Subtract(
                    Expression.Invoke(getIdFieldFunc, pBq1),
                    Expression.Invoke(getIdFieldFunc, pBq2))));


            // Return the final value of the result variable.
            statements.Add(labelExpressionReturn);


            // Create a verbose block which contains all calculation and quit instructions from above. 
            var func = Expression.Lambda<Func<BindableQuote, BindableQuote, int>>(
                Expression.Block(new[] { pCompareResult }, statements),
                pBq1, pBq2);

            // The delegate is always returned; the flag only tells Compare whether it may cache
            // it.
            return (isComparerInitialized, func.Compile());
        }

        /// <summary>
        /// Properties declared directly on BindableQuote take priority, then a field of that id on
        /// the sample quote; null when neither yields a comparer.
        /// </summary>
        private Func<BindableQuote, BindableQuote, int>? GetColumnComparer(BindableQuote quote, string columnId)
        {
            bool isPropertyField = __localProperties.Contains(columnId);

            if (isPropertyField)
            {
                var comparer = TryGetPropertyComparerFunc(columnId);
                if (comparer != null)
                    return comparer;
            }

            // The sample quote's field is needed to learn the value type that the generic comparer
            // is closed over.
            var quoteField = quote.TryGetField(columnId);
            if (quoteField != null)
            {
                var comparerField = TryGetFieldComparerFunc(quoteField, columnId);
                if (comparerField != null)
                    return comparerField;
            }

            return null;
        }


        /// <summary>
        /// When either quote is not stable, and the sort is not by the symbol column alone, stable
        /// quotes sort after unstable ones. For example, stable x against unstable y returns 1, and
        /// two unstable quotes return 0. A delegate compiled with unresolved columns is used for
        /// this call only, leaving _comparer null.
        /// </summary>
        public int Compare(BindableQuote? x, BindableQuote? y)
        {
            bool xIsStable = x.IsStable();
            bool yIsStable = y.IsStable();

            if (!xIsStable || !yIsStable)
            {
                if (!CanCompareBySymbolNameOnly(x, y))
                {
                    return xIsStable ? 1 :
                           yIsStable ? -1 :
                           0;
                }
            }

            // Do the actual comparison and return the result.
            if (_comparer == null)
            {
                var (useComparer, comparerFunc) = CompileCompareMethod(x, y);
                if (useComparer)
                {
                    _comparer = comparerFunc;
                }
                else
                    return comparerFunc?.Invoke(x, y) ?? 0;
            }

            return _comparer!.Invoke(x, y);
        }

        private bool CanCompareBySymbolNameOnly(BindableQuote? x, BindableQuote? y)
        {
            // For example, [Symbol] qualifies, while [Symbol, Price] never does because of the
            // count test.
            if (Count > 1)
                return false;

            var firstColumnId =
                Count == 1 ? _sortByColumns!.First().ColumnId :
                ImplicitLastSortColumn.ColumnId;
            return firstColumnId == _symbolColumnId;
        }

        /// <summary>
        /// Cached compiled comparer; null until the first full comparison and after every
        /// sort-order change.
        /// </summary>
        private Func<BindableQuote? /* x */, BindableQuote? /* y */, int>? _comparer;


        /// <summary>
        /// The cache is static and shared by all instances. A null result is stored too, so a name
        /// with no matching public property keeps returning null.
        /// </summary>
        public static Func<BindableQuote, BindableQuote, int>? TryGetPropertyComparerFunc(string name)
        {
            return BindableQuoteComparer.__comparers.GetOrAdd(name, (c) => MakePropertyComparerMethod(name));
        }

        /// <summary>
        /// Keys by field.Name in the same dictionary as property comparers, so a property and a
        /// field with equal names share one entry.
        /// </summary>
        public static Func<BindableQuote, BindableQuote, int>? TryGetFieldComparerFunc(Field field, string sharedFieldName)
        {
            var comparers = __comparers;

            return comparers.GetOrAdd(field.Name, (c) => MakeFieldComparerMethod(field, sharedFieldName));
        }

        /// <summary>
        /// double? gets the epsilon comparer; every other type uses Comparer&lt;T&gt;.Default.
        /// </summary>
        static IComparer<T> GetTypeComparer<T>()
        {
            if (typeof(T).TypeHandle.Equals(typeof(double?).TypeHandle))
                return (IComparer<T>)__doubleComparer;

            return Comparer<T>.Default;
        }

        private static ReflectionUtilities.PropertyReaderFunc<BindableQuote, T> GetPropertyReader<T>(PropertyInfo propertyInfo)
        {
            return ReflectionUtilities.PropertyReader<BindableQuote, T>.Make(propertyInfo, false);
        }

        /// <summary>
        /// Returns null when BindableQuote has no public instance property of that name; otherwise
        /// it invokes PropertyCompareMethod closed over the property's type.
        /// </summary>
        private static Func<BindableQuote, BindableQuote, int>? MakePropertyComparerMethod(string propertyName)
        {
            var propInfo = typeof(BindableQuote).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (propInfo == null)
                return null;
            return (Func<BindableQuote, BindableQuote, int>)PropertyCompareMethodTemplate.MakeGenericMethod(propInfo.PropertyType).Invoke(null, new object[] { propInfo });
        }

        /// <summary>
        /// The reader and comparer are built once; each comparison only reads both values.
        /// </summary>
        private static Func<BindableQuote, BindableQuote, int> PropertyCompareMethod<T>(PropertyInfo propertyInfo)
        {
            var memberReader = GetPropertyReader<T>(propertyInfo);
            var typeComparer = GetTypeComparer<T>();

            return (q1, q2) => typeComparer.Compare(memberReader(q1), memberReader(q2));
        }
        /// <summary>
        /// Closes FieldCompareMethod over the field's runtime type, so values are compared as that
        /// type.
        /// </summary>
        private static Func<BindableQuote, BindableQuote, int>? MakeFieldComparerMethod(Field field, string sharedFieldName)
        {
            return (Func<BindableQuote, BindableQuote, int>)FieldCompareMethodTemplate.MakeGenericMethod(field.Type).Invoke(null, new object[] { sharedFieldName });
        }

        /// <summary>
        /// Each comparison looks the field up again by name on both quotes, and a quote whose field
        /// is missing or of another type contributes default. Any exception makes the pair compare
        /// as equal.
        /// </summary>
        private static Func<BindableQuote, BindableQuote, int> FieldCompareMethod<T>(string sharedFieldName)
        {
            var typeComparer = GetTypeComparer<T>();

            return (q1, q2) =>
            {
                try
                {
                    Field<T>? field1 = q1.TryGetField(sharedFieldName) as Field<T>;
                    Field<T>? field2 = q2.TryGetField(sharedFieldName) as Field<T>;


                    T? v1 = field1 != null ? q1.Get(field1) : default!;
                    T? v2 = field2 != null ? q2.Get(field2) : default!;


                    // A null value is never IComparable, so two nulls fall to the string path and
                    // compare "" with "", giving 0. Non-comparable values are ordered by their
                    // ToString text.
                    if (!(v1 is IComparable) && !(v2 is IComparable))
                        return (v1?.ToString() ?? string.Empty).CompareTo(v2?.ToString() ?? string.Empty);

                    return typeComparer.Compare(v1, v2);
                }
                catch (Exception)
                {
                    // details or context don't exist probably
                    return 0;
                }
            };
        }


        #region static field comparer 

        /// <summary>
        /// DeclaredOnly excludes inherited properties, so those are resolved through the field
        /// lookup instead.
        /// </summary>
        private static readonly HashSet<string> __localProperties = new HashSet<string>(typeof(BindableQuote).GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name));
        private static readonly ConcurrentDictionary<string, Func<BindableQuote, BindableQuote, int>?> __comparers = new ConcurrentDictionary<string, Func<BindableQuote, BindableQuote, int>?>();


        /// <summary>
        /// Shared instance returned by GetTypeComparer for double? columns.
        /// </summary>
        static readonly IComparer<double?> __doubleComparer = new NullableDoubleComparer();

        sealed class NullableDoubleComparer : IComparer<double?>
        {
            public int Compare(double? x, double? y)
            {
                // Null is replaced by 0 before comparing, so null and 0.0 take the same path; the
                // tolerance 1e-09 is passed to EpsilonCompare.
                return EpsilonCompare.Compare(x ?? 0, y ?? 0, 1e-09);
            }
        }

        /// <summary>
        /// Both templates are taken from the int instantiation and turned back into generic
        /// definitions, so MakeGenericMethod can close them over any type at runtime.
        /// </summary>
        static readonly MethodInfo PropertyCompareMethodTemplate = new Func<PropertyInfo, Func<BindableQuote, BindableQuote, int>>(PropertyCompareMethod<int>).Method.GetGenericMethodDefinition();
        static readonly MethodInfo FieldCompareMethodTemplate = new Func<string, Func<BindableQuote, BindableQuote, int>>(FieldCompareMethod<int>).Method.GetGenericMethodDefinition();

        #endregion

    }
}
