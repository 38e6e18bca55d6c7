/*
 * Declares the change-notifying contracts a quote item exposes so a view can switch the currency
 * or the measurement unit its values are shown in. Each contract pairs a list of choices with a
 * settable selection and a flag for whether the feature applies.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Converters;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Serialization;
using IdentityModel.OidcClient;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ellevo;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Authentication.OidcClient;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Theming;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data.Properties;
using Newtonsoft.Json;

namespace Ellevo.Windows.Controls.Data
{
	public interface ICurrencyConversionCapable : INotifyPropertyChanged
	{
		IEnumerable<ExchangeRateSource> AvailableExchangeRateSources { get; }

		ExchangeRateSource SelectedExchangeRateSource { get; set; }

		IEnumerable<Currency> AvailableCurrencies { get; }

		Currency SelectedCurrency { get; set; }

		string DefaultCurrencyCode { get; }

		bool HasCurrency { get; }
	}

	public interface IUnitConversionCapable : INotifyPropertyChanged
	{
		IEnumerable<Unit> AvailableUnits { get; }

		Unit SelectedUnit { get; set; }

		/// <summary>
		/// Nullable so a caller can clear the factor; UnitConversionFactorStore in this document
		/// treats null as removing an override and refuses zero or negative values.
		/// </summary>
		double? SelectedUnitConversionFactor { get; set; }

		bool HasUnits { get; }
	}
}
