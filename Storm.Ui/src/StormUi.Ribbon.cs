using System;
using System.Drawing;
using System.Text;
using System.Xml.Linq;
using Microsoft.Office.Core;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
	/// <summary>
	/// The add-in's ribbon (IRibbonExtensibility): its XML, and the callbacks that the XML names.
	/// </summary>
	public partial class StormUi
	{
		private const string __productName = "TorriRix ExcelTools";
		private const int __imageSize = 32;

		#region IRibbonExtensibility

		public string GetCustomUI(string ribbonId)
		{
			var customUi = new CustomUiSpec
			{
				OnLoadHandler = nameof(OnRibbonLoad),
				LoadImageHandler = nameof(OnLoadImage)
			};
			customUi.Add(new RibbonSpec { new TabsSpec { CreateTab() } });

			var sb = new StringBuilder();
			using (var writer = new Utf8StringWritter(sb))
				new XDocument(customUi.ToXml()).Save(writer);
			return sb.ToString();
		}

		#endregion

		private static TabSpec CreateTab()
		{
			var tab = new TabSpec(RibbonItemId.Tab_Storm) { GetLabel = nameof(OnGetTabLabel) };

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Insert, "Insert", "I")
			{
				RibbonButton(RibbonItemId.Button_InsertHistory, "History", "History", "Insert a table of history."),
				RibbonButton(RibbonItemId.Button_InsertChart, "Chart", "Chart", "Insert a chart of history."),
				RibbonButton(RibbonItemId.Button_InsertQuote, "Quote", "Quote", "Insert a table of quotes."),
				RibbonButton(RibbonItemId.Button_InsertMatrix, "Matrix", "Matrix", "Insert a matrix or a spread table."),
				RibbonButton(RibbonItemId.Button_InsertMoneyness, "Moneyness", "Moneyness", "Insert a moneyness table."),
				RibbonButton(RibbonItemId.Button_InsertOptionChain, "Option Chain", "OptionChain", "Insert an option chain."),
				RibbonButton(RibbonItemId.Button_InsertForwardCurve, "Forward Curve", "ForwardCurve", "Insert a forward curve."),
				RibbonButton(RibbonItemId.Button_InsertCurveSeries, "Curve Series", "CurveSeries", "Insert a series of forward curves."),
				RibbonButton(RibbonItemId.Button_InsertTable, "Table", "Table", "Insert a data table."),
				RibbonButton(RibbonItemId.Button_InsertCalendars, "Calendars", "Calendars", "Insert calendars."),
				RibbonButton(RibbonItemId.Button_InsertSymbolProperties, "Symbol Properties", "SymbolProperties", "Insert the properties of symbols.")
			});

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Refresh, "Refresh", "R")
			{
				new RibbonSplitButtonSpec(RibbonItemId.SplitButton_Refresh, nameof(OnGetRibbonItemVisible))
				{
					RibbonButton(RibbonItemId.Button_RefreshWorkbook, "Refresh", "Refresh", "Refresh the tables of the workbook.", size: null),
					new RibbonMenuSpec(RibbonItemId.Menu_Refresh)
					{
						RibbonButton(RibbonItemId.Button_RefreshSheet, "Sheet", "RefreshSheet", "Refresh the tables of the active sheet.", size: null),
						RibbonButton(RibbonItemId.Button_RefreshTable, "Table", "RefreshTable", "Refresh the table of the active cell.", size: null)
					}
				},
				RibbonButton(RibbonItemId.Button_RefreshInProgress, "Refreshing...", "RefreshInProgress", "A refresh is in progress."),
				RibbonButton(RibbonItemId.Button_RefreshCurveData, "Curve Data", "RefreshCurveData", "Fetch the forward curves again.")
			});

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Upload, "Upload", "U")
			{
				RibbonButton(RibbonItemId.Button_UploadSelection, "Selection", "UploadSelection", "Upload the edited data of the selected table."),
				RibbonButton(RibbonItemId.Button_UploadSheet, "Sheet", "UploadSheet", "Upload the edited data of the tables of the active sheet."),
				RibbonButton(RibbonItemId.Button_UploadWorkbook, "Workbook", "UploadWorkbook", "Upload the edited data of the tables of the workbook.")
			});

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Web, "Web", "W")
			{
				RibbonSphereButton(RibbonItemId.SphereButton_CurveBuilder, "Curve Builder", "Open the curve builder."),
				RibbonSphereButton(RibbonItemId.SphereButton_CustomerDatahub, "Customer Data Hub", "Open the customer data hub."),
				RibbonSphereButton(RibbonItemId.SphereButton_CriticalLists, "Critical Lists", "Open the critical lists."),
				RibbonSphereButton(RibbonItemId.SphereButton_CurveTraceability, "Curve Traceability", "Open the curve traceability."),
				RibbonSphereButton(RibbonItemId.SphereButton_SelfServiceWorkflows, "Self-Service Workflows", "Open the self-service workflows."),
				RibbonSphereButton(RibbonItemId.SphereButton_Kpler, "Kpler", "Open the Kpler page."),
				RibbonSphereButton(RibbonItemId.SphereButton_Calendars, "Calendars", "Open the calendars."),
				RibbonSphereButton(RibbonItemId.SphereButton_DataInsights, "Data Insights", "Open the data insights."),
				RibbonButton(RibbonItemId.Button_DataHubManager, "Data Hub Manager", "DataHubManager", "Open the data hub manager.")
			});

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Tools, "Tools", "T")
			{
				RibbonButton(RibbonItemId.Button_Examples, "Examples", "Examples", "Open an example workbook."),
				RibbonButton(RibbonItemId.Button_ConvertVeldeliaWorkbook, "Convert Workbook", "ConvertWorkbook", "Convert the formulas of the workbook into tables."),
				RibbonButton(RibbonItemId.Button_DebugProbe, "Debug Probe", "DebugProbe", "Show what the add-in holds.", RibbonButtonSize.Normal)
			});

			tab.Add(new RibbonGroupSpec(RibbonItemId.Group_Session, "Session", "S")
			{
				RibbonButton(RibbonItemId.Button_NotConnected, "Not Connected", "NotConnected", "The server can't be reached."),
				RibbonButton(RibbonItemId.Button_Logout, "Log Out", "Logout", "Log out of the server."),
				RibbonButton(RibbonItemId.Button_UpdateAvailable, "Update Available", "UpdateAvailable", "A newer release can be installed."),
				RibbonButton(RibbonItemId.Button_ProductVersions, "Releases", "ProductVersions", "Install another release.", RibbonButtonSize.Normal),
				RibbonButton(RibbonItemId.Button_ContactSupport, "Contact Support", "ContactSupport", "Open the support page.", RibbonButtonSize.Normal),
				CreateSettingsMenu()
			});

			return tab;
		}

		private static RibbonMenuSpec CreateSettingsMenu()
		{
			var menu = new RibbonMenuSpec(RibbonItemId.Menu_Settings) { Label = "Settings" };
			menu.Add(
				RibbonCheckBox(RibbonItemId.CheckBox_ShowExampleButton, "Show examples button"),
				RibbonCheckBox(RibbonItemId.CheckBox_AutoCommit, "Commit edited quotes at once"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowWarnings, "Show upload warnings"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowEditableQuoteOptions, "Show editable quote options"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowRefreshMessage, "Show refresh report"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowMarketScriptBlock, "Show market scripts"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowGdmConvertButton, "Show workbook conversion"),
				RibbonCheckBox(RibbonItemId.CheckBox_ShowNewReleaseNotification, "Notify of new releases"));
			return menu;
		}

		private static RibbonCheckBoxSpec RibbonCheckBox(RibbonItemId id, string label) =>
			new(id)
			{
				Label = label,
				OnActionHandler = nameof(OnCheckBoxPressed),
				GetPressedHandler = nameof(OnGetCheckBoxPressed)
			};

		#region Ribbon callbacks

		public void OnRibbonLoad(IRibbonUI ribbonUi)
		{
			_ribbon = new CustomRibbon(ribbonUi);
		}

		public string OnGetTabLabel(IRibbonControl control)
		{
			if (string.IsNullOrEmpty(LoggedInName))
				return __productName;

			return __productName + " - " + (Impersonated ? LoggedInName + " as " + ImpersonatedName : LoggedInName);
		}

		public bool OnGetRibbonItemVisible(IRibbonControl control)
		{
			if (!Enum.TryParse(control.Id, out RibbonItemId id))
				return false;

			switch (id)
			{
				case RibbonItemId.SplitButton_Refresh:
					return !_manualRefreshStarted;
				case RibbonItemId.Button_RefreshInProgress:
					return _manualRefreshStarted;
				case RibbonItemId.Button_Examples:
					return GetShowExampleButton();
				case RibbonItemId.Button_ConvertVeldeliaWorkbook:
					return GetShowGdmConvertButton();
				case RibbonItemId.Button_NotConnected:
					return GetShowNotConnected();
				case RibbonItemId.Button_UpdateAvailable:
					return GetShowUpdateAvailable();
				case RibbonItemId.Button_ProductVersions:
					return GetShowProductReleasesLink();
				case RibbonItemId.Button_ContactSupport:
					return GetShowContactSupport();
				default:
					return true;
			}
		}

		public bool OnGetSphereRibbonItemVisible(IRibbonControl control)
		{
			return Enum.TryParse(control.Id, out RibbonItemId id) && _sphereMenu?.TryGetFeature(id, out _) == true;
		}

		public void OnRibbonButtonPressed(IRibbonControl control)
		{
			if (!Enum.TryParse(control.Id, out RibbonItemId id))
				return;

			try
			{
				RunCommand(id);
			}
			catch (Exception ex)
			{
				_reporter?.QuickReport(ex, true);
			}
		}

		public void OnSphereButtonPressed(IRibbonControl control)
		{
			if (Enum.TryParse(control.Id, out RibbonItemId id) && _sphereMenu != null && _sphereMenu.TryGetFeature(id, out var feature))
			{
				TraceExt.TraceInfo("SphereMenu", "Opening " + feature);
				OpenUrl(feature.Uri.AbsoluteUri);
			}
		}

		public stdole.IPictureDisp GetSphereButtonImage(IRibbonControl control)
		{
			if (Enum.TryParse(control.Id, out RibbonItemId id) && _sphereMenu != null && _sphereMenu.TryGetFeature(id, out var feature) && feature.Image != null)
				return MyHost.GettIPictureDispFromPicture(feature.Image);

			return OnLoadImage(control.Id);
		}

		/// <summary>The images the ribbon names: blank placeholders.</summary>
		public stdole.IPictureDisp OnLoadImage(string imageId)
		{
			return MyHost.GettIPictureDispFromPicture(new Bitmap(__imageSize, __imageSize));
		}

		public bool OnGetCheckBoxPressed(IRibbonControl control)
		{
			if (!Enum.TryParse(control.Id, out RibbonItemId id))
				return false;

			switch (id)
			{
				case RibbonItemId.CheckBox_ShowExampleButton:
					return GetShowExampleButton();
				case RibbonItemId.CheckBox_AutoCommit:
					return IsAutoCommit();
				case RibbonItemId.CheckBox_ShowWarnings:
					return RegistryUtils.ReadBool("ShowWarnings");
				case RibbonItemId.CheckBox_ShowEditableQuoteOptions:
					return GetShowEditableQuoteOptions();
				case RibbonItemId.CheckBox_ShowRefreshMessage:
					return GetShowRefreshMessage();
				case RibbonItemId.CheckBox_ShowMarketScriptBlock:
					return GetShowMarketScriptBlock();
				case RibbonItemId.CheckBox_ShowGdmConvertButton:
					return GetShowGdmConvertButton();
				case RibbonItemId.CheckBox_ShowNewReleaseNotification:
					return GetShowNewReleaseNotification();
				default:
					return false;
			}
		}

		public void OnCheckBoxPressed(IRibbonControl control, bool pressed)
		{
			if (!Enum.TryParse(control.Id, out RibbonItemId id))
				return;

			switch (id)
			{
				case RibbonItemId.CheckBox_ShowExampleButton:
					SetShowExampleButton(pressed);
					break;
				case RibbonItemId.CheckBox_AutoCommit:
					SetAutoCommit(pressed);
					break;
				case RibbonItemId.CheckBox_ShowWarnings:
					SetShowWarnings(pressed);
					break;
				case RibbonItemId.CheckBox_ShowEditableQuoteOptions:
					SetShowEditableQuoteOptions(pressed);
					break;
				case RibbonItemId.CheckBox_ShowRefreshMessage:
					SetShowRefreshMessage(pressed);
					break;
				case RibbonItemId.CheckBox_ShowMarketScriptBlock:
					SetShowMarketScriptBlock(pressed);
					break;
				case RibbonItemId.CheckBox_ShowGdmConvertButton:
					SetShowGdmConvertButton(pressed);
					break;
				case RibbonItemId.CheckBox_ShowNewReleaseNotification:
					SetShowNewReleaseNotification(DateTime.UtcNow, pressed);
					break;
			}
		}

		#endregion
	}
}
