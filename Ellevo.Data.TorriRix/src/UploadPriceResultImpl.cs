/*
 * Uploads one price row for a symbol and reports its progress as a synchronization status and
 * error message. Each constructor builds a put-price query that sends a one-row data block, keeps
 * replies for that symbol and projects them to Result. Its property changes are forwarded to
 * subscribers under this object's property names.
 */
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex.Authentication;
using System;
using Ellevo.Connectivity.IpcClient;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
	internal class UploadPriceResultImpl : UploadPriceResult
	{
		/// <summary>
		/// Status and ErrorMessage read this query on each access, so they reflect its current
		/// state.
		/// </summary>
		AsyncQueryResult<Result> _result;

		public UploadPriceResultImpl(AsyncServerConnection connection, string symbol, DateTime date, double close)
		{
			// Values in the data block must follow the order of the SendFields columns.
			_result = QueryGenerators.PutPrice(connection)
				.Async
				.SendFields(row => new { PriceSymbol = row.PriceSymbol, TradeDateTimeUtc = row.TradeDateTimeUtc, Close = row.Close })
				.WithDataBlock(
					new FieldValue[,]
					{
						{
							symbol,
							date,
							close
						}
					})
				.Where(row => row.PriceSymbol == symbol)
				.Select(row => new Result
				{
					DataSourceName = row.DataSourceName,
					Status = row.Status
				})
				;
			_result.PropertyChanged += OnResultChanged;
		}

		/// <summary>
		/// DownloadStatus becomes Status, ErrorDescription becomes ErrorMessage, a null name passes
		/// through unchanged, and other names are dropped.
		/// </summary>
		private void OnResultChanged(object sender, PropertyChangedEventArgs e)
		{
			if (PropertyChanged == null)
			{
				return;
			}

			if (e.PropertyName == nameof(_result.DownloadStatus))
			{
				PropertyChanged(this, new PropertyChangedEventArgs(nameof(Status)));
				return;
			}

			if (e.PropertyName == nameof(_result.ErrorDescription))
			{
				PropertyChanged(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
				return;
			}

			if (e.PropertyName == null)
			{
				PropertyChanged(this, e);
			}
		}

		/// <summary>
		/// Like the close-only constructor, but sends open, high, low, close, volume and open
		/// interest.
		/// </summary>
		public UploadPriceResultImpl(AsyncServerConnection connection, string symbol, DateTime date, double open, double high, double low, double close, long volume, long openInterest)
		{
			_result = QueryGenerators.PutPrice(connection)
				.Async
				.SendFields(row => new { PriceSymbol = row.PriceSymbol, TradeDateTimeUtc = row.TradeDateTimeUtc, Open = row.Open, High = row.High, Low = row.Low, Close = row.Close, Volume = row.Volume, OpenInterest = row.OpenInterest })
				.WithDataBlock(
					new FieldValue[,]
					{
						{
							symbol,
							date,
							open,
							high,
							low,
							close,
							volume,
							openInterest
						}
					})
				.Where(row => row.PriceSymbol == symbol)
				.Select(row => new Result
				{
					DataSourceName = row.DataSourceName,
					Status = row.Status
				});
			_result.PropertyChanged += OnResultChanged;
		}

		public SynchronizationStatus Status
		{
			get
			{
				// Connected or Subscribed report Updating, Disconnected reports Updated, and
				// Faulted or any other value reports Error.
				switch (_result.DownloadStatus)
				{
					case DownloadStatus.Faulted:
						return SynchronizationStatus.Error;
					case DownloadStatus.Connected:
					case DownloadStatus.Subscribed:
						return SynchronizationStatus.Updating;
					case DownloadStatus.Disconnected:
						return SynchronizationStatus.Updated;
					default:
						return SynchronizationStatus.Error;
				}
			}
		}
		
		public string ErrorMessage
		{
			get
			{
				var result = _result.FirstOrDefault();
				// If there is no error description, the first reply's Status text is returned, or
				// null when no reply has arrived.
				if ((object) _result.ErrorDescription != null)
				{
					return _result.ErrorDescription.ToString();
				}
				return result?.Status;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void Dispose()
		{
			_result.Dispose();
		}

		private class Result
		{
			public string DataSourceName { get; set; }
			public string Status { get; set; }
		}
	}
}
