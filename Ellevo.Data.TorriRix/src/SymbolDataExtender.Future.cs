using System;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data.TorriRix.Extensions;

namespace Ellevo.Data.TorriRix
{
	public static partial class SymbolDataExtender
	{
		/// <summary>
		/// Reads a row into a future daily bar: the standard bar of <see cref="Selector{BarType}(SymbolData, BarInterval)"/>
		/// with the contract's display and expiration dates.
		/// </summary>
		public static Expression<Func<KnownFields, BarType>> FutureFieldsSelector<BarType>( this SymbolData symbol, BarInterval interval ) where BarType : IFutureDailyBar, new()
		{
			var standard = Selector<BarType>( symbol, interval );
			var init = (MemberInitExpression)standard.Body;
			var row = standard.Parameters[0];
			return Expression.Lambda<Func<KnownFields, BarType>>
			(
				Expression.MemberInit
				(
					init.NewExpression,
					init.Bindings.Concat( new MemberBinding[]
					{
						Expression.Bind( typeof( IFutureDailyBar ).GetSetter( nameof( IFutureDailyBar.DisplayDate ) ), Expression.Field( row, nameof( KnownFields.DisplayDate ) ) ),
						Expression.Bind( typeof( IFutureDailyBar ).GetSetter( nameof( IFutureDailyBar.ExpirationDate ) ), Expression.Field( row, nameof( KnownFields.ExpirationDate ) ) )
					} )
				),
				row
			);
		}
	}
}
