/*
 * Holds a conversion code with an editable exchange rate source and currency, and raises
 * PropertyChanged so bound views refresh when either changes.
 */
using System.ComponentModel;
using Ellevo.Data;

namespace Storm.Ui
{
	public class CurrencyConversionDetails : INotifyPropertyChanged
	{
		private ExchangeRateSource _source;
		private Currency _currency;

		public CurrencyConversionDetails(string conversionCode, ExchangeRateSource conversionSource, Currency currency)
		{
			ConversionCode = conversionCode;
			ConversionSource = conversionSource;
			Currency = currency;
		}

		public string ConversionCode { get; }

		public ExchangeRateSource ConversionSource
		{
			get { return _source; }
			set
			{
				// The comparison is by reference, so assigning an equal but distinct instance
				// still raises the event, while assigning the same instance again does not.
				if (!ReferenceEquals(_source, value))
				{
					_source = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConversionSource)));
				}
			}
		}

		public Currency Currency
		{
			get { return _currency; }
			set
			{
				if (!ReferenceEquals(value, _currency))
				{
					_currency = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Currency)));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
