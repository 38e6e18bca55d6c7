/*
 * Shows the details of whatever item is selected in a symbol tree: name, description, security
 * type, currency, unit, exchange, option data and a small price-history preview. Setting
 * SelectedItem is the one entry point; its change handler clears every derived property, then
 * fills them according to the runtime type of the item. DataSource supplies the market connection
 * that the handler uses to look up exchanges, history previews and price formats, so it should be
 * set before a selection is made. The template's two border parts toggle DataPreviewHidden, and
 * MeasureOverride lets the preview claim RecommendedHeight when height is unbounded.
 */
using Ellevo.Data;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Ellevo.Windows.Controls.Data
{
	public class SymbolDetails : Control
	{
		/// <summary>
		/// Immutable label/value pair that becomes one row of the Fields list;
		/// OnSelectedItemChanged only creates it for non-empty values.
		/// </summary>
		public class SymbolFieldData
		{
			public string Name { get; private set; }

			public string Value { get; private set; }

			public SymbolFieldData(string name, string value)
			{
				Name = name;
				Value = value;
			}
		}

		public enum SymbolTypeEnum
		{
			Synthetic,
			StructuredProduct,
			Stock,
			Future,
			Index,
			ETF,
			Alias,
			Spread,
			SpotForward,
			Spot,
			FOREX,
			FutureOption,
			ISOData,
			ContinuousContract,
			Statistics,
			Unknown
		}

		/// <summary>
		/// Display text for each SymbolTypeEnum member; all sixteen members have an entry, so the
		/// indexer lookup in _fillSymbolTypeFromName cannot miss.
		/// </summary>
		private static Dictionary<SymbolTypeEnum, string> _securityTypeToName = new Dictionary<SymbolTypeEnum, string>
		{
			{
				SymbolTypeEnum.Synthetic,
				"Synthetic"
			},
			{
				SymbolTypeEnum.StructuredProduct,
				"Structured Product"
			},
			{
				SymbolTypeEnum.Stock,
				"Stock"
			},
			{
				SymbolTypeEnum.Future,
				"Future"
			},
			{
				SymbolTypeEnum.Index,
				"Index"
			},
			{
				SymbolTypeEnum.ETF,
				"ETF"
			},
			{
				SymbolTypeEnum.Alias,
				"Alias"
			},
			{
				SymbolTypeEnum.Spread,
				"Spread"
			},
			{
				SymbolTypeEnum.SpotForward,
				"Spot Forward"
			},
			{
				SymbolTypeEnum.Spot,
				"Spot"
			},
			{
				SymbolTypeEnum.FOREX,
				"FOREX"
			},
			{
				SymbolTypeEnum.FutureOption,
				"Future Option"
			},
			{
				SymbolTypeEnum.ISOData,
				"ISO"
			},
			{
				SymbolTypeEnum.ContinuousContract,
				"Continuous"
			},
			{
				SymbolTypeEnum.Statistics,
				"Statistics"
			},
			{
				SymbolTypeEnum.Unknown,
				"Unknown"
			}
		};

		/// <summary>
		/// Raw security-type codes from symbol info mapped to SymbolTypeEnum, e.g. "FO" gives
		/// FutureOption, shown as "Future Option". Synthetic, StructuredProduct, Spread and Unknown
		/// have no code here, so a type lookup can reach Unknown but never the other three.
		/// </summary>
		private static Dictionary<string, SymbolTypeEnum> _securityRawNameToType = new Dictionary<string, SymbolTypeEnum>
		{
			{
				"S",
				SymbolTypeEnum.Stock
			},
			{
				"F",
				SymbolTypeEnum.Future
			},
			{
				"ID",
				SymbolTypeEnum.Index
			},
			{
				"SP",
				SymbolTypeEnum.Spot
			},
			{
				"FO",
				SymbolTypeEnum.FutureOption
			},
			{
				"IS",
				SymbolTypeEnum.ISOData
			},
			{
				"C",
				SymbolTypeEnum.ContinuousContract
			},
			{
				"A",
				SymbolTypeEnum.Alias
			},
			{
				"FX",
				SymbolTypeEnum.FOREX
			},
			{
				"ST",
				SymbolTypeEnum.Statistics
			},
			{
				"ET",
				SymbolTypeEnum.ETF
			},
			{
				"SF",
				SymbolTypeEnum.SpotForward
			}
		};

		public static readonly DependencyProperty SelectedItemProperty;

		public static readonly DependencyProperty DataSourceProperty;

		public static readonly DependencyProperty SymbolNameProperty;

		public static readonly DependencyProperty DescriptionProperty;

		public static readonly DependencyProperty ExchangeNameProperty;

		public static readonly DependencyProperty ExchangeCodeProperty;

		public static readonly DependencyProperty ExchangeTooltipProperty;

		public static readonly DependencyProperty BarsProperty;

		public static readonly DependencyProperty SymbolTypeNameProperty;

		public static readonly DependencyProperty CurrencyProperty;

		public static readonly DependencyProperty UnitProperty;

		public static readonly DependencyProperty UnderlierProperty;

		public static readonly DependencyProperty RootSymbolProperty;

		public static readonly DependencyProperty PutCallProperty;

		public static readonly DependencyProperty StrikePriceProperty;

		public static readonly DependencyProperty DisplayDateProperty;

		public static readonly DependencyProperty ExpirationDateProperty;

		public static readonly DependencyProperty TradeUnitsProperty;

		public static readonly DependencyProperty FieldsProperty;

		public static readonly DependencyProperty IsPermissionedProperty;

		public static readonly DependencyProperty SymbolTypeProperty;

		public static readonly DependencyProperty DataPreviewHiddenProperty;

		public static readonly DependencyProperty RecommendedHeightProperty;

		public static readonly DependencyProperty QuantityFormatTypeProperty;

		/// <summary>
		/// Copy of DataSource kept by OnDataSourceChanged; null means no exchange lookup and no
		/// history preview during selection handling.
		/// </summary>
		private MarketConnection _connection;

		/// <summary>
		/// Template parts found in OnApplyTemplate; kept so their click handlers can be detached
		/// when the template is applied again.
		/// </summary>
		private Border _dataPreviewHiddenBorder;

		private Border _dataPreviewShownBorder;

		public static readonly IValueConverter MarginConverter;

		public object SelectedItem
		{
			get
			{
				return GetValue(SelectedItemProperty);
			}
			set
			{
				SetValue(SelectedItemProperty, value);
			}
		}

		public MarketConnection DataSource
		{
			get
			{
				return GetValue(DataSourceProperty) as MarketConnection;
			}
			set
			{
				SetValue(DataSourceProperty, value);
			}
		}

		public string SymbolName
		{
			get
			{
				return GetValue(SymbolNameProperty) as string;
			}
			set
			{
				SetValue(SymbolNameProperty, value);
			}
		}

		public string Description
		{
			get
			{
				return GetValue(DescriptionProperty) as string;
			}
			set
			{
				SetValue(DescriptionProperty, value);
			}
		}

		public string ExchangeName
		{
			get
			{
				return GetValue(ExchangeNameProperty) as string;
			}
			set
			{
				SetValue(ExchangeNameProperty, value);
			}
		}

		public string ExchangeCode
		{
			get
			{
				return GetValue(ExchangeCodeProperty) as string;
			}
			set
			{
				SetValue(ExchangeCodeProperty, value);
			}
		}

		public string ExchangeTooltip
		{
			get
			{
				return GetValue(ExchangeTooltipProperty) as string;
			}
			set
			{
				SetValue(ExchangeTooltipProperty, value);
			}
		}

		public HistoryPreviewWithPrices Bars
		{
			get
			{
				return GetValue(BarsProperty) as HistoryPreviewWithPrices;
			}
			set
			{
				SetValue(BarsProperty, value);
			}
		}

		public string SymbolTypeName
		{
			get
			{
				return GetValue(SymbolTypeNameProperty) as string;
			}
			set
			{
				SetValue(SymbolTypeNameProperty, value);
			}
		}

		public string Currency
		{
			get
			{
				return GetValue(CurrencyProperty) as string;
			}
			set
			{
				SetValue(CurrencyProperty, value);
			}
		}

		public string Unit
		{
			get
			{
				return GetValue(UnitProperty) as string;
			}
			set
			{
				SetValue(UnitProperty, value);
			}
		}

		public string Underlier
		{
			get
			{
				return GetValue(UnderlierProperty) as string;
			}
			set
			{
				SetValue(UnderlierProperty, value);
			}
		}

		public string RootSymbol
		{
			get
			{
				return GetValue(RootSymbolProperty) as string;
			}
			set
			{
				SetValue(RootSymbolProperty, value);
			}
		}

		public string PutCall
		{
			get
			{
				return GetValue(PutCallProperty) as string;
			}
			set
			{
				SetValue(PutCallProperty, value);
			}
		}

		public string StrikePrice
		{
			get
			{
				return GetValue(StrikePriceProperty) as string;
			}
			set
			{
				SetValue(StrikePriceProperty, value);
			}
		}

		public string DisplayDate
		{
			get
			{
				return GetValue(DisplayDateProperty) as string;
			}
			set
			{
				SetValue(DisplayDateProperty, value);
			}
		}

		public string ExpirationDate
		{
			get
			{
				return GetValue(ExpirationDateProperty) as string;
			}
			set
			{
				SetValue(ExpirationDateProperty, value);
			}
		}

		public string TradeUnits
		{
			get
			{
				return GetValue(TradeUnitsProperty) as string;
			}
			set
			{
				SetValue(TradeUnitsProperty, value);
			}
		}

		public IEnumerable<SymbolFieldData> Fields
		{
			get
			{
				return GetValue(FieldsProperty) as IEnumerable<SymbolFieldData>;
			}
			set
			{
				SetValue(FieldsProperty, value);
			}
		}

		/// <summary>
		/// Null unless the selected item implements UserPermissioning.
		/// </summary>
		public bool? IsPermissioned
		{
			get
			{
				return GetValue(IsPermissionedProperty) as bool?;
			}
			set
			{
				SetValue(IsPermissionedProperty, value);
			}
		}

		public SymbolTypeEnum? SymbolType
		{
			get
			{
				return GetValue(SymbolTypeProperty) as SymbolTypeEnum?;
			}
			set
			{
				SetValue(SymbolTypeProperty, value);
			}
		}

		public bool? DataPreviewHidden
		{
			get
			{
				return GetValue(DataPreviewHiddenProperty) as bool?;
			}
			set
			{
				SetValue(DataPreviewHiddenProperty, value);
			}
		}

		/// <summary>
		/// Minimum height requested by MeasureOverride when the available height is unbounded and a
		/// preview exists.
		/// </summary>
		public double? RecommendedHeight
		{
			get
			{
				return GetValue(RecommendedHeightProperty) as double?;
			}
			set
			{
				SetValue(RecommendedHeightProperty, value);
			}
		}

		public QuantityFormatType QuantityFormatType
		{
			get
			{
				return (QuantityFormatType)GetValue(QuantityFormatTypeProperty);
			}
			set
			{
				SetValue(QuantityFormatTypeProperty, value);
			}
		}

		static SymbolDetails()
		{
			MarginConverter = ThicknessConverters.ToBottomThickness;
			// Points the default style lookup at this type so the theme's SymbolDetails style and
			// template are applied.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolDetails), new FrameworkPropertyMetadata(typeof(SymbolDetails)));
			PropertyHelper<SymbolDetails> propertyHelper = default(PropertyHelper<SymbolDetails>);
			// Only DataSource, SelectedItem and QuantityFormatType get change callbacks; all other
			// properties are plain values filled in by OnSelectedItemChanged.
			propertyHelper = propertyHelper.Register<MarketConnection>(ref DataSourceProperty, "DataSource", FrameworkPropertyMetadataOptions.None, OnDataSourceChanged);
			propertyHelper = propertyHelper.Register<object>(ref SelectedItemProperty, "SelectedItem", FrameworkPropertyMetadataOptions.None, OnSelectedItemChanged);
			propertyHelper = propertyHelper.Register<string>(ref SymbolNameProperty, "SymbolName");
			propertyHelper = propertyHelper.Register<string>(ref DescriptionProperty, "Description");
			propertyHelper = propertyHelper.Register<string>(ref ExchangeNameProperty, "ExchangeName");
			propertyHelper = propertyHelper.Register<string>(ref ExchangeCodeProperty, "ExchangeCode");
			propertyHelper = propertyHelper.Register<string>(ref ExchangeTooltipProperty, "ExchangeTooltip");
			// Registered with AffectsMeasure so that setting or clearing Bars re-runs
			// MeasureOverride, which depends on whether Bars is null.
			propertyHelper = propertyHelper.Register<HistoryPreviewWithPrices>(ref BarsProperty, "Bars", FrameworkPropertyMetadataOptions.AffectsMeasure);
			propertyHelper = propertyHelper.Register<string>(ref SymbolTypeNameProperty, "SymbolTypeName");
			propertyHelper = propertyHelper.Register<string>(ref CurrencyProperty, "Currency");
			propertyHelper = propertyHelper.Register<string>(ref UnitProperty, "Unit");
			propertyHelper = propertyHelper.Register<string>(ref UnderlierProperty, "Underlier");
			propertyHelper = propertyHelper.Register<string>(ref RootSymbolProperty, "RootSymbol");
			propertyHelper = propertyHelper.Register<string>(ref PutCallProperty, "PutCall");
			propertyHelper = propertyHelper.Register<string>(ref StrikePriceProperty, "StrikePrice");
			propertyHelper = propertyHelper.Register<string>(ref DisplayDateProperty, "DisplayDate");
			propertyHelper = propertyHelper.Register<string>(ref ExpirationDateProperty, "ExpirationDate");
			propertyHelper = propertyHelper.Register<string>(ref TradeUnitsProperty, "TradeUnits");
			propertyHelper = propertyHelper.Register<IEnumerable<SymbolFieldData>>(ref FieldsProperty, "Fields");
			propertyHelper = propertyHelper.Register<bool?>(ref IsPermissionedProperty, "IsPermissioned");
			propertyHelper = propertyHelper.Register<SymbolTypeEnum?>(ref SymbolTypeProperty, "SymbolType");
			// Defaults to false, so the preview starts shown.
			propertyHelper = propertyHelper.Register<bool?>(ref DataPreviewHiddenProperty, "DataPreviewHidden", false);
			propertyHelper = propertyHelper.Register<double?>(ref RecommendedHeightProperty, "RecommendedHeight");
			propertyHelper.Register<QuantityFormatType>(ref QuantityFormatTypeProperty, "QuantityFormatType", new FrameworkPropertyMetadata(OnQuantityFormatTypeChanged));
		}

		/// <summary>
		/// Clears every value derived from the previous selection. Bars is disposed before being
		/// dropped because a new preview object is built for each selection. DataPreviewHidden,
		/// RecommendedHeight and QuantityFormatType are left alone so they survive a change of
		/// selection.
		/// </summary>
		private void Reset()
		{
			Bars?.Dispose();
			Bars = null;
			SymbolName = null;
			Description = null;
			ExchangeCode = null;
			ExchangeName = null;
			ExchangeTooltip = null;
			SymbolTypeName = null;
			Currency = null;
			Unit = null;
			Underlier = null;
			RootSymbol = null;
			PutCall = null;
			StrikePrice = null;
			DisplayDate = null;
			ExpirationDate = null;
			TradeUnits = null;
			Fields = null;
			IsPermissioned = null;
			SymbolType = null;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Handlers are removed from the previous parts first so that applying the template
			// again does not leave both old and new borders wired up. A template without these
			// parts is tolerated; the toggle simply does nothing.
			if (_dataPreviewHiddenBorder != null)
			{
				_dataPreviewHiddenBorder.MouseLeftButtonUp -= OnDataPreviewHiddenMouseUp;
			}
			_dataPreviewHiddenBorder = (GetTemplateChild("PART_DataPreviewHidden") as Border);
			if (_dataPreviewHiddenBorder != null)
			{
				_dataPreviewHiddenBorder.MouseLeftButtonUp += OnDataPreviewHiddenMouseUp;
			}
			if (_dataPreviewShownBorder != null)
			{
				_dataPreviewShownBorder.MouseLeftButtonUp -= OnDataPreviewShownMouseUp;
			}
			_dataPreviewShownBorder = (GetTemplateChild("PART_DataPreviewShown") as Border);
			if (_dataPreviewShownBorder != null)
			{
				_dataPreviewShownBorder.MouseLeftButtonUp += OnDataPreviewShownMouseUp;
			}
		}

		/// <summary>
		/// A click on the "hidden" border reveals the preview, and a click on the "shown" border
		/// hides it, so the template can swap between the two borders.
		/// </summary>
		private void OnDataPreviewHiddenMouseUp(object sender, MouseButtonEventArgs e)
		{
			DataPreviewHidden = false;
		}

		private void OnDataPreviewShownMouseUp(object sender, MouseButtonEventArgs e)
		{
			DataPreviewHidden = true;
		}

		/// <summary>
		/// Fills the details from the new selection. Type checks run from most specific to least
		/// specific, and each branch returns once it has set what its type offers. Formula leaves
		/// get name and description; other non-symbol branches get only their name as the
		/// description; root symbols get type, exchange and preview; full symbol info adds unit,
		/// currency, option data, dates and the Fields list.
		/// </summary>
		private void OnSelectedItemChanged(object newItem)
		{
			// Runs before the null check, so clearing the selection also blanks the whole control.
			Reset();
			if (newItem == null)
			{
				return;
			}

			// Tested before the general MarketSymbol path so that formula leaves show only symbol
			// and description, without type, exchange or preview lookups.
			if (newItem is UserDefinedFormulaSymbolTreeLeaf formulaLeaf)
			{
				SymbolName = ((MarketSymbol)formulaLeaf).Symbol;
				Description = ((MarketSymbol)formulaLeaf).Description;
				return;
			}

			MarketSymbol marketSymbol = newItem as MarketSymbol;
			if (marketSymbol == null)
			{
				if (newItem is SymbolTreeBranchItem branch)
				{
					Description = branch.Name;
				}
				return;
			}

			// Permission is read for any MarketSymbol, including root symbols and symbols without
			// info.
			if (newItem is UserPermissioning userPermissioning)
			{
				IsPermissioned = userPermissioning.IsUserPermissioned;
			}

			List<SymbolFieldData> fields;
			string symbolName = marketSymbol.Symbol;
			SymbolName = symbolName;
			Description = marketSymbol.Description;

			// Sets SymbolType and SymbolTypeName from a raw code. An unmatched code keeps its raw
			// text, e.g. "XY" gives "Unknown (XY)", and a null code gives "Unknown (-)". It must
			// run before _checkName, which reads SymbolType.
			void _fillSymbolTypeFromName(string securityTypeName)
			{
				string rawName = securityTypeName ?? "-";
				if (!_securityRawNameToType.TryGetValue(rawName, out SymbolTypeEnum type))
				{
					type = SymbolTypeEnum.Unknown;
				}
				SymbolType = type;
				string typeName = _securityTypeToName[type];
				if (type == SymbolTypeEnum.Unknown)
				{
					typeName = typeName + " (" + rawName + ")";
				}
				SymbolTypeName = typeName;
			}

			MarketSymbolInfo marketSymbolInfo = newItem as MarketSymbolInfo;
			if (marketSymbolInfo == null)
			{
				if (newItem is RootSymbolInfo rootSymbolInfo)
				{
					_fillSymbolTypeFromName(rootSymbolInfo.SecurityType);
					ExchangeName = rootSymbolInfo.ExchangeName;
					ExchangeCode = ((WithExchangeCode)rootSymbolInfo).ExchangeCode;
					ExchangeTooltip = rootSymbolInfo.ExchangeName;
					// The root path builds a preview but no Fields list, so Fields stays null for
					// root symbols.
					if (_connection != null && symbolName != null)
					{
						HistoryPreviewFacet rootHistoryPreviewFacet = _connection.AsFacet<HistoryPreviewFacet>();
						HistoryPreviewResult rootPreview = rootHistoryPreviewFacet.GetPreviewForSymbol(symbolName);
						PriceFormatFacet rootPriceFormatFacet = _connection.AsFacet<PriceFormatFacet>();
						Bars = new HistoryPreviewWithPrices(rootPreview, rootPriceFormatFacet.GetFormat(symbolName))
						{
							QuantityFormatType = QuantityFormatType
						};
					}
				}
				return;
			}

			_fillSymbolTypeFromName(marketSymbolInfo.SecurityType);
			// The conversion factor is appended only when a lot unit exists and the factor is
			// positive, e.g. unit "bbl" with factor 1000 gives "bbl (1000)". A factor of 0 or a
			// missing factor leaves the bare unit.
			string unit = marketSymbolInfo.TryGetLotUnit();
			if (unit != null)
			{
				double? conversionFactor = marketSymbolInfo.TryGetConversionFactor();
				if (conversionFactor.HasValue && conversionFactor.Value > 0.0)
				{
					unit += $" ({conversionFactor.Value})";
				}
			}
			Unit = unit;
			string currency = marketSymbolInfo.TryGetExchangeCurrency();

			// Filters option root and underlier names. Both are suppressed for Alias and
			// ContinuousContract types, and a name equal to the symbol itself is dropped as
			// redundant, e.g. underlier "ABC" on symbol "ABC" gives null.
			string _checkName(string name)
			{
				SymbolTypeEnum? symbolType = SymbolType;
				if (symbolType.GetValueOrDefault() == SymbolTypeEnum.Alias || symbolType.GetValueOrDefault() == SymbolTypeEnum.ContinuousContract)
				{
					return null;
				}
				if (name != null && !(name == symbolName))
				{
					return name;
				}
				return null;
			}

			string optionRoot = _checkName(marketSymbolInfo.TryGetOptionRoot());
			string underlier = _checkName(marketSymbolInfo.TryGetUnderlier());
			double? strikePrice = marketSymbolInfo.StrikePrice;
			string side = null;
			// Only chain symbols carry a side; "P" becomes "Put" and "C" becomes "Call", and any
			// other code leaves the side null.
			if (newItem is ChainSymbolInfo chainSymbolInfo)
			{
				string putCall = chainSymbolInfo.PutCall;
				if (putCall == "P")
				{
					side = "Put";
				}
				else if (putCall == "C")
				{
					side = "Call";
				}
			}
			PutCall = side;
			Currency = currency;
			RootSymbol = optionRoot;
			Underlier = underlier;
			string expiration = null;
			// Both dates are formatted with ToShortDateString, so the text follows the current
			// culture's short date pattern.
			DateTime? expirationDate = marketSymbolInfo.ExpirationDate;
			if (expirationDate.HasValue)
			{
				DateTime valueOrDefault = expirationDate.GetValueOrDefault();
				expiration = valueOrDefault.ToShortDateString();
			}
			string displayDate = null;
			expirationDate = marketSymbolInfo.DisplayDate;
			if (expirationDate.HasValue)
			{
				DateTime displayValue = expirationDate.GetValueOrDefault();
				displayDate = displayValue.ToShortDateString();
			}
			ExpirationDate = expiration;
			DisplayDate = displayDate;
			// Without a connection, exchange fields stay null and no preview is built, but the
			// Fields list below is still filled.
			if (_connection != null)
			{
				// The exchange value is a comma-separated list. Only the first entry is resolved,
				// e.g. "XA,XB" looks up "XA", and the full list becomes the tooltip. If the lookup
				// fails or has no description, the name is the raw first code and the code is
				// empty. If the first entry is empty, e.g. ",XB", the whole string is used as the
				// name.
				string exchanges = marketSymbolInfo.TryGetExchanges();
				if (exchanges != null)
				{
					string exchangeCode = string.Empty;
					string exchangeName = exchanges;
					string[] parts = exchangeName.Split(new char[1]
					{
						','
					});
					if (parts.Length != 0 && !string.IsNullOrEmpty(parts[0]))
					{
						string firstExchange = parts[0];
						exchangeName = firstExchange;
						ExchangesFacet exchangesFacet = _connection.AsFacet<ExchangesFacet>();
						if (exchangesFacet.AllExchanges.TryGetValue(firstExchange, out Exchange exchange) && exchange != null && !string.IsNullOrEmpty(exchange.Description))
						{
							exchangeName = exchange.Description;
							exchangeCode = exchange.Code;
						}
					}
					ExchangeCode = exchangeCode;
					ExchangeName = exchangeName;
					ExchangeTooltip = exchanges;
				}
				HistoryPreviewFacet historyPreviewFacet = _connection.AsFacet<HistoryPreviewFacet>();
				HistoryPreviewResult previewForSymbol = historyPreviewFacet.GetPreviewForSymbol(marketSymbolInfo.Symbol);
				PriceFormatFacet priceFormatFacet = _connection.AsFacet<PriceFormatFacet>();
				LivePriceFormat format = priceFormatFacet.GetFormat(symbolName);
				// The preview copies the current QuantityFormatType at creation; later changes
				// reach it through OnQuantityFormatTypeChanged.
				Bars = new HistoryPreviewWithPrices(previewForSymbol, format)
				{
					QuantityFormatType = QuantityFormatType
				};
			}
			// Local list captured by _add below; it is published through Fields only after every
			// row has been added.
			fields = new List<SymbolFieldData>();

			// Skips null and empty values, so the list shows only data the symbol actually has.
			void _add(string name, string value)
			{
				if (!string.IsNullOrEmpty(value))
				{
					fields.Add(new SymbolFieldData(name, value));
				}
			}

			_add("Type", SymbolTypeName);
			_add("Currency", currency);
			_add("Unit", unit);
			// Row order is fixed: Type, Currency, Unit, then underlier and root for futures,
			// aliases and future options, then side and strike for future options only, then
			// dates. An Alias never shows underlier or root, because _checkName already returned
			// null for both.
			SymbolTypeEnum? currentType = SymbolType;
			if (currentType.GetValueOrDefault() == SymbolTypeEnum.Future || currentType.GetValueOrDefault() == SymbolTypeEnum.Alias || currentType.GetValueOrDefault() == SymbolTypeEnum.FutureOption)
			{
				_add("Underlier", underlier);
				_add("Root", optionRoot);
			}
			if (currentType.GetValueOrDefault() == SymbolTypeEnum.FutureOption)
			{
				_add("Side", side);
				// Strike is formatted with the default double ToString, so the current culture
				// decides the decimal separator.
				_add("Strike", strikePrice.HasValue ? strikePrice.GetValueOrDefault().ToString() : null);
			}
			if (currentType.GetValueOrDefault() == SymbolTypeEnum.Future || currentType.GetValueOrDefault() == SymbolTypeEnum.Alias || currentType.GetValueOrDefault() == SymbolTypeEnum.FutureOption)
			{
				_add("Date", displayDate);
				_add("Expiration", expiration);
			}
			Fields = fields;
		}

		/// <summary>
		/// Forwards the new format to the existing preview; when no preview exists the value is
		/// only kept on the property and used for the next one.
		/// </summary>
		private void OnQuantityFormatTypeChanged(QuantityFormatType newValue)
		{
			if (Bars != null)
			{
				Bars.QuantityFormatType = newValue;
			}
		}

		/// <summary>
		/// Only caches the connection. The current selection is not processed again, so exchange
		/// data and the preview use the new source from the next selection change on.
		/// </summary>
		private void OnDataSourceChanged(MarketConnection oldValue, MarketConnection newValue)
		{
			_connection = newValue;
		}

		/// <summary>
		/// Only when the parent offers unbounded height and a preview is shown does the control
		/// grow to RecommendedHeight; it never shrinks below its content. For example, content 120
		/// with recommended 200 gives 200, and content 250 gives 250.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			Size result = base.MeasureOverride(constraint);
			double? recommendedHeight = RecommendedHeight;
			if (double.IsInfinity(constraint.Height) && Bars != null && recommendedHeight.HasValue)
			{
				double height = Math.Max(recommendedHeight.Value, result.Height);
				return new Size(result.Width, height);
			}
			return result;
		}

		/// <summary>
		/// Static callbacks passed at registration; each casts the sender back to SymbolDetails and
		/// forwards the new value to the instance handler.
		/// </summary>
		private static void OnDataSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			((SymbolDetails)obj).OnDataSourceChanged(args.OldValue as MarketConnection, args.NewValue as MarketConnection);
		}

		private static void OnSelectedItemChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			((SymbolDetails)obj).OnSelectedItemChanged(e.NewValue);
		}

		private static void OnQuantityFormatTypeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
		{
			((SymbolDetails)obj).OnQuantityFormatTypeChanged((QuantityFormatType)e.NewValue);
		}
	}
}
