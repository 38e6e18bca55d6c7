/*
 * Wraps an async query in a result proxy whose projection selects the given custom fields, passing
 * the optional key and date-time selector through to Select.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Storm.NewRtd
{
	internal static class AsyncQueryResultProxyExtensions
	{
		#region Select

		public static AsyncQueryResultProxy<TProc, FieldValues> SelectEager<TProc>(
            this IAsyncQuery<TProc> query,
            IEnumerable<CustomField> fields,
            Func<DateTime?, DateTime?> dateTimeSelector = null,
            string key = null)
		{
            return new AsyncQueryResultProxy<TProc, FieldValues>(
                query,
                x => x.Select(fields, key, dateTimeSelector));
        }

		#endregion
	}
}
