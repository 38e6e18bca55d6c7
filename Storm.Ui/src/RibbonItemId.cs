namespace Storm.Ui
{
    /// <summary>
    /// The ids of the add-in's ribbon items: each is written as the item's id and names it to the ribbon callbacks.
    /// </summary>
    internal enum RibbonItemId
    {
        Tab_Storm,

        Group_Insert,
        Button_InsertHistory,
        Button_InsertChart,
        Button_InsertQuote,
        Button_InsertMatrix,
        Button_InsertMoneyness,
        Button_InsertOptionChain,
        Button_InsertForwardCurve,
        Button_InsertCurveSeries,
        Button_InsertTable,
        Button_InsertCalendars,
        Button_InsertSymbolProperties,

        Group_Refresh,
        SplitButton_Refresh,
        Button_RefreshWorkbook,
        Menu_Refresh,
        Button_RefreshSheet,
        Button_RefreshTable,
        Button_RefreshInProgress,
        Button_RefreshCurveData,

        Group_Upload,
        Button_UploadSelection,
        Button_UploadSheet,
        Button_UploadWorkbook,

        Group_Web,
        SphereButton_CurveBuilder,
        SphereButton_CustomerDatahub,
        SphereButton_CriticalLists,
        SphereButton_CurveTraceability,
        SphereButton_SelfServiceWorkflows,
        SphereButton_Kpler,
        SphereButton_Calendars,
        SphereButton_DataInsights,
        Button_DataHubManager,

        Group_Tools,
        Button_Examples,
        Button_ConvertVeldeliaWorkbook,
        Button_DebugProbe,

        Group_Session,
        Button_NotConnected,
        Button_Logout,
        Button_UpdateAvailable,
        Button_ProductVersions,
        Button_ContactSupport,
        Menu_Settings,
        CheckBox_ShowExampleButton,
        CheckBox_AutoCommit,
        CheckBox_ShowWarnings,
        CheckBox_ShowEditableQuoteOptions,
        CheckBox_ShowRefreshMessage,
        CheckBox_ShowMarketScriptBlock,
        CheckBox_ShowGdmConvertButton,
        CheckBox_ShowNewReleaseNotification
    }
}
