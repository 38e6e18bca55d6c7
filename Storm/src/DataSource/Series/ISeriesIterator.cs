using System;
using Storm.DataSource.Options;

namespace Storm.DataSource.Series
{
	/// <summary>
	/// Walks the dated values of one field of a series.
	/// </summary>
	internal interface ISeriesIterator<T> : IAsyncIterator<FieldValue<T>>, IDisposable
	{
	}
}
