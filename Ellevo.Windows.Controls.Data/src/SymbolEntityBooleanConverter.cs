/*
 * Answers a yes-or-no question about a bound SymbolEntity and returns a boxed bool; the question
 * is chosen by the TypeCheck given at construction, and conversion is one-way.
 */
using System;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class SymbolEntityBooleanConverter : IValueConverter
    {
        public static IValueConverter TrueIfFormulaEntity      { get; } = new SymbolEntityBooleanConverter(TypeCheck.FormulaEntity);

        public static IValueConverter TrueIfSingleSymbolEntity { get; } = new SymbolEntityBooleanConverter(TypeCheck.SingleSymbolEntity);

        private readonly TypeCheck _type;

        public SymbolEntityBooleanConverter(TypeCheck check)
        {
            _type = check;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not a SymbolEntity, null included, fall through to false.
            if (value is SymbolEntity symbolEntity)
            {
                // FormulaEntity is decided by FormulaUtilities.IsInlineFormula rather than by the
                // entity's runtime type.
                if ((_type == TypeCheck.FormulaEntity) &&
                    FormulaUtilities.IsInlineFormula(symbolEntity))
                {
                    return BooleanBoxes.TrueBox;
                }
                // SingleSymbolEntity is a plain type test, so subclasses of SingleSymbolEntity
                // also count.
                if ((_type == TypeCheck.SingleSymbolEntity) &&
                    (symbolEntity is SingleSymbolEntity))
                {
                    return BooleanBoxes.TrueBox;
                }
            }
            return BooleanBoxes.FalseBox;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// GroupEntity has no branch in Convert, so an instance built with it returns false for
        /// every value.
        /// </summary>
        public enum TypeCheck
        {
            FormulaEntity,
            SingleSymbolEntity,
            GroupEntity
        }
    }
}
