using System;
using System.Linq.Expressions;
using System.Reflection;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
	public static partial class SymbolDataExtender
	{
		/// <summary>
		/// The field <paramref name="member"/> (a member of <see cref="KnownFields"/>) of a symbol as the server is asked for it,
		/// with the symbol's conversions, at <paramref name="precision"/>.
		/// </summary>
		public static string GetFormulaForField<T>( this SymbolEntity symbol, Expression<Func<T>> member, PriceCode precision )
		{
			var symbolData = symbol.ToSymbolData();
			var field = FieldMap<KnownFields>.GetFieldName( (FieldInfo)( (MemberExpression)member.Body ).Member );
			return ConversionsHelper.GetFormula( symbolData.Conversions, symbolData.Symbol, field, precision );
		}

		/// <summary>
		/// The field of a symbol as the server is asked for it: the field itself for a symbol without conversions, else the
		/// formula that reads the field of the symbol ("symbol".field) through its unit and currency conversions, at a precision.
		/// </summary>
		private static class ConversionsHelper
		{
			public static string GetFormula( Conversions conversions, string symbol, string field, PriceCode precision )
			{
				var hasUnitConversion = !string.IsNullOrEmpty( conversions.Unit );
				var hasCurrencyConversion = !string.IsNullOrEmpty( conversions.Currency );
				if( !hasUnitConversion && !hasCurrencyConversion )
				{
					return field;
				}

				var result = ( FormulaEntity.IsFormula( symbol ) ? "(" + symbol.Substring( 1 ) + ")" : symbol.Enquote() ) + "." + field;
				if( hasUnitConversion )
				{
					result = GetUnitConversionFormula( result, conversions );
				}

				if( hasCurrencyConversion )
				{
					result = GetCurrencyConversionFormula( result, conversions );
				}

				return $"={result};[#{(int)precision}]";
			}
		}
	}
}
