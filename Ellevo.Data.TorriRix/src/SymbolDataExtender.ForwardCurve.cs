using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	public static partial class SymbolDataExtender
	{
		/// <summary>
		/// A forward curve of a root, once (Storm.Ui's curve series): the field's values keyed by the key field, on the curve date
		/// (none: no date condition), of the version (the final one: no condition), between the dates given, with the empty tenors asked.
		/// </summary>
		public static Task<IEnumerable<FieldValues>> GetForwardCurveAsync(this IAsyncServerConnection connection, string symbol, string curveDate,
			CurveVersionLabel curveVersion, DateTime? from, DateTime? to, EmptyTenorsFilter? includeEmptyTenors, int valueType, FieldSpec keyField, FieldSpec field)
		{
			var query = QueryGenerators.GetForwardCurve(connection).Async.Where(row => row.CurveRoot == symbol && row.CurveValueType == valueType);
			if (curveDate != null)
				query = query.Where(row => row.CurveDate == curveDate);
			if (!curveVersion.IsFinal)
				query = query.Where(row => row.CurveVersion == curveVersion.Name);
			if (includeEmptyTenors.HasValue)
				query = query.Where(row => row.IncludeEmptyTenors == includeEmptyTenors.Value);
			if (from.HasValue)
			{
				var start = new Date(from.Value);
				query = query.Where(row => row.ChartStartDate == start);
			}
			if (to.HasValue)
			{
				var stop = new Date(to.Value);
				query = query.Where(row => row.ChartStopDate == stop);
			}

			var done = new TaskCompletionSource<IEnumerable<FieldValues>>();
			var result = query.Select(new[] { FieldSpecHelper.AsCustomField(in field) }, keyField.Key);
			result.ResponseReceived += _ =>
			{
				if (result.DownloadStatus == DownloadStatus.Complete)
					done.TrySetResult(result.ToList());
				else
					done.TrySetException(new InvalidOperationException(result.ErrorDescription?.ToString() ?? "The forward curve request failed."));
				result.Dispose();
			};
			return done.Task;
		}
	}
}
