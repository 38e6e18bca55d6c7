/*
 * Declares the stored fields of SymbolInfoData and the data interfaces it implements. Symbol and
 * Description are virtual wrappers over SymbolDirect and DescriptionDirect. ToString reads those
 * backing properties directly, so an override of Symbol or Description does not change what
 * ToString shows. Expiration and display dates are stored as QuadeRex.Date? and exposed to
 * MarketSymbolInfo as DateTime?.
 */
using System;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.Curve; 
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
namespace Ellevo.Data.TorriRix
{
	public partial class SymbolInfoData : global::Ellevo.Data.MarketSymbolInfo, global::Ellevo.Data.MarketSymbol, global::Ellevo.Data.WithFidGroup, global::Ellevo.Data.WithAltExchanges, global::Ellevo.Data.WithExchangeCode, global::Ellevo.Data.WithTableSupported, global::Ellevo.Data.WithNodeAttributes, global::Ellevo.Data.ForCurveBuilder, global::Ellevo.Data.TorriRix.WithDataHubNodeType
	{
		/// <summary>
		/// Internal direct access to the Symbol property.
		/// </summary>
		protected internal string SymbolDirect { get; set; }
		/// <summary>
		/// Internal direct access to the Description property.
		/// </summary>
		protected internal string DescriptionDirect { get; set; }		public virtual string Symbol
		{
			get
			{
				// Returns the backing value unchanged, so a null symbol stays null here.
				return SymbolDirect;
			}
			set
			{
				SymbolDirect = value; 
			}
		}
		
		public virtual string Description
		{
			get
			{
				// Returns the backing value unchanged, which ToString falls back to when the
				// symbol is null.
				return DescriptionDirect;
			}
			set
			{
				DescriptionDirect = value; 
			}
		}
		
		
		public string ExchangeCode { get; set; } 
		
		public global::QuadeRex.Date? ExpirationDate { get; set; } 
		
		public global::QuadeRex.Date? DisplayDate { get; set; } 
		
		public string OptionRoot { get; set; } 
		
		public string Underlier { get; set; } 
		
		public string SecurityType { get; set; } 
		
		public double? StrikePrice { get; set; } 
		
		public string ExchangeCurrency { get; set; } 
		
		public string LotUnit { get; set; } 
		
		public double? ConversionFactor { get; set; } 
		
		public System.TimeZoneInfo TimeZone { get; set; } 
		
		public global::Ellevo.Data.Curve.CurveNodePeriod CurvePeriod { get; set; } 
		
		public string FidGroup { get; set; } 
		
		/// <summary>
		/// In Equals, these are compared through WithExchangeCodeHelpers.EqualAltExchanges rather
		/// than by reference.
		/// </summary>
		public System.Collections.Generic.IEnumerable<string> AltExchanges { get; set; } 
		
		public bool TableSupported { get; set; } 
		
		/// <summary>
		/// Equals never reads this flag, NodeType or NativeFrequency, so two instances differing
		/// only there still compare equal.
		/// </summary>
		public bool CurveBuilderViable { get; set; } 
		
		public global::Ellevo.Data.DataHubNodeType? NodeType { get; set; } 
		
		public string DataProvider { get; set; } 
		
		/// <summary>
		/// Explicit implementation that converts the stored Date to DateTime; a null date stays
		/// null through the lifted conversion.
		/// </summary>
		DateTime? MarketSymbolInfo.ExpirationDate => (DateTime?)ExpirationDate;
	    DateTime? MarketSymbolInfo.DisplayDate => (DateTime?)DisplayDate;
	}

}
