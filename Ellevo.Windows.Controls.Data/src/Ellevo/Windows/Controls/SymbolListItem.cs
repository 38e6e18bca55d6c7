using Ellevo.Data;
using System;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Windows.Controls
{
    namespace Data
    {
        /// <summary>
        /// Generic symbol list item that represents a symbol group.
        /// </summary>
        public class QuoteGroupItem : SymbolListItem, SymbolEntityConvertible
        {
            /// <summary>
            /// The name of the item type that represents the quote group in the serialized form.
            /// </summary>
            public const string ItemTypeName = "QuoteGroup";

            /// <summary>
            /// The event arguments holder of <see cref="GroupName"/> property.
            /// </summary>
            private static readonly PropertyChangedEventArgs GroupNameArgs = new PropertyChangedEventArgs(nameof(GroupName));

            /// <summary>
            /// Defines the internal group name list item backing field.
            /// </summary>
            private string _groupName;

            /// <summary>
            /// Initializes an instance of <see cref="QuoteGroupItem"/> from a group name.
            /// </summary>
            /// <param name="groupName">The target group name.</param>
            public QuoteGroupItem(string groupName)
            {
                if (groupName is null)
                {
                    throw new ArgumentNullException(nameof(groupName));
                }

                _groupName = groupName;
            }

            /// <summary>
            /// Initializes an instance of <see cref="QuoteGroupItem"/> from a group entity instance.
            /// </summary>
            /// <param name="groupEntity">The target group entity instance.</param>
            public QuoteGroupItem(GroupEntity groupEntity)
            {
                _groupName = groupEntity.Expression;
            }

            /// <summary>
            /// Returns the item type name that represents the quote group in the serialized form.
            /// </summary>
            public override string ItemType => ItemTypeName;

            /// <summary>
            /// Gets or sets the group symbol name pattern.
            /// </summary>
            public string GroupName
            {
                get => _groupName;

                set
                {
                    if (value is null)
                    {
                        throw new ArgumentNullException(nameof(GroupName) + ":" + nameof(value));
                    }

                    if (!string.Equals(value, _groupName))
                    {
                        _groupName = value;
                        NotifyPropertyChanged(GroupNameArgs);
                    }
                }
            }

            /// <summary>
            /// Converts the quote group item to its group entity equivalent counterpart.
            /// </summary>
            SymbolEntityConvertibleResult SymbolEntityConvertible.AsSymbolEntity()
            {
                GroupEntity groupEntity = new GroupEntity(GroupName);
                return new SymbolEntityConvertibleResult(groupEntity, true);
            }

            /// <summary>
            /// Converts the quote group item to string.
            /// </summary>
            /// <returns>The string representation of the quote group item.</returns>
            public override string ToString()
            {
                return "Group: " + GroupName;
            }
        }

        /// <summary>
        /// Generic symbol list item that represents an empty placeholder.
        /// </summary>
        public class QuoteEmptyItem : SymbolListItem, SymbolEntityConvertible
        {
            /// <summary>
            /// The name of the item type that represents the quote empty placeholder in the serialized form.
            /// </summary>
            public const string ItemTypeName = "QuoteEmpty";

            /// <summary>
            /// Returns the item type name that represents the quote empty placeholder in the serialized form.
            /// </summary>
            public override string ItemType => ItemTypeName;

            /// <summary>
            /// Converts a placeholder instance to a <see langword="null"/> equivalent.
            /// </summary>
            SymbolEntityConvertibleResult SymbolEntityConvertible.AsSymbolEntity()
            {
                return new SymbolEntityConvertibleResult(default(SymbolEntity), true);
            }

            /// <summary>
            /// Converts the quote empty item to string.
            /// </summary>
            /// <returns>The string representation of the quote empty item.</returns>
            public override string ToString()
            {
                return "<empty>";
            }
        }

        /// <summary>
        /// Generic symbol list item that represents a formula entity.
        /// </summary>
        public class QuoteFormulaItem : SymbolListItem, SymbolEntityConvertible
        {
            /// <summary>
            /// The name of the item type that represents the quote formula in the serialized form.
            /// </summary>
            public const string ItemTypeName = "QuoteFormula";

            /// <summary>
            /// The event arguments holder of <see cref="Formula"/> property.
            /// </summary>
            private static readonly PropertyChangedEventArgs FormulaArgs = new PropertyChangedEventArgs(nameof(Formula));

            /// <summary>
            /// Defines the internal symbol formula list item backing field.
            /// </summary>
            private string _formula;

            /// <summary>
            /// Defines the internal symbol formula parameter list list item backing field.
            /// </summary>
            private readonly Parameter[] _parameters;

            /// <summary>
            /// Initializes an instance of <see cref="QuoteFormulaItem"/> from a formula expression.
            /// </summary>
            /// <param name="formula">The formula expression.</param>
            /// <param name="connection">The connection handle that is responsible for resolving symbols.</param>
            public QuoteFormulaItem(string formula, MarketConnection connection)
            {
                _formula = formula;
                _parameters = QuadeRex.Collections.EmptyArray<Parameter>.Instance;

                Resolve(_formula, connection);
            }

            /// <summary>
            /// Initializes an instance of <see cref="QuoteFormulaItem"/> from a formula entity instance.
            /// </summary>
            /// <param name="formulaEntity">The target formula expression.</param>
            /// <param name="connection">The connection handle that is responsible for resolving symbols.</param>
            public QuoteFormulaItem(FormulaEntity formulaEntity, MarketConnection connection)
            {
                _formula = formulaEntity.Expression;
                _parameters = formulaEntity.ToArray();

                Resolve(_formula, connection);
            }

            /// <summary>
            /// Resolves the formula from the input expression and the market connection that contains additional information about market state.
            /// </summary>
            /// <param name="formula">The target formula expression.</param>
            /// <param name="connection">The connection handle that is responsible for resolving symbols.</param>
            private void Resolve(string formula, MarketConnection connection)
            {
                var resolutionResult = SymbolResolutionExtension.Resolve(connection, formula);

                ResolverHelper.OnResolved(resolutionResult, () => Formula = resolutionResult.Symbol);
            }

            /// <summary>
            /// Returns the item type name that represents the quote formula in the serialized form.
            /// </summary>
            public override string ItemType => ItemTypeName;

            /// <summary>
            /// Gets or sets the formula expression.
            /// </summary>
            public string Formula
            {
                get => _formula;

                set
                {
                    if (value is null)
                    {
                        throw new ArgumentNullException(nameof(Formula) + ":" + nameof(value));
                    }

                    if (!string.Equals(value, _formula))
                    {
                        _formula = value;
                        NotifyPropertyChanged(FormulaArgs);
                    }
                }
            }

            /// <summary>
            /// Converts the quote formula item to its formula entity equivalent counterpart.
            /// </summary>
            SymbolEntityConvertibleResult SymbolEntityConvertible.AsSymbolEntity()
            {
                FormulaEntity formulaEntity = new FormulaEntity(_formula, _parameters);
                return new SymbolEntityConvertibleResult(formulaEntity, false);
            }

            /// <summary>
            /// Converts the quote formula item to string.
            /// </summary>
            /// <returns>The string representation of the quote formula item.</returns>
            public override string ToString()
            {
                return "Formula: " + Formula;
            }
        }
    }
}
