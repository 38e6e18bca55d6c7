using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using Storm.DataSource;
using Storm.Tests.MarketServer;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    [Collection("StormUi.Instance")] // the tests that connect an add-in (StormUi.Instance) run one at a time
    public class StartTests : IClassFixture<MarketServerFixture>
    {
        private static readonly string[] CallbackAttributes = { "onLoad", "loadImage", "onAction", "getVisible", "getImage", "getPressed", "getLabel" };
        private readonly MarketServerFixture _server;

        public StartTests(MarketServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void AddInStartsOnExcelAndConnectsItsWorksheetFunctions()
        {
            var app = new ApplicationClass();
            app.Workbooks.Add();
            var addIn = new global::Storm.Ui.StormUi();
            Array custom = Array.Empty<object>();

            addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addIn.OnStartupComplete(ref custom);

            Assert.Same(app, global::Storm.Ui.StormUi.Instance.Application);
            Assert.True(app.AddIns["Storm.ExcelMacros"].Installed);
            CommandBarControls legacyButtons = app.CommandBars["Worksheet Menu Bar"].Controls;
            Assert.Equal(new[] { "Examples", "Commit changes", "Auto commit", "Show warnings", "Not connected" },
                legacyButtons.Cast<CommandBarButton>().Select(b => b.Caption));
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        [Fact]
        public void EveryRibbonButtonButTheStatusOnesRunsACommand()
        {
            var addIn = new global::Storm.Ui.StormUi();
            var buttons = XDocument.Parse(addIn.GetCustomUI("Microsoft.Excel.Workbook")).Descendants()
                .Where(e => (string)e.Attribute("onAction") == nameof(addIn.OnRibbonButtonPressed))
                .Select(e => (string)e.Attribute("id"))
                .Where(id => id != nameof(RibbonItemId.Button_Logout)); // logging out would end the process's connection
            var listener = new MessageListener();
            Trace.Listeners.Add(listener);
            try
            {
                // Not connected: each command stops at "not connected" or at its first Windows desktop type.
                foreach (var id in buttons)
                    addIn.OnRibbonButtonPressed(new Control(id));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Equal(new[] { "Button_RefreshInProgress" }, listener.Messages
                .Where(m => m.EndsWith(" has no command.")).Select(m => m.Split(' ')[1]).OrderBy(id => id));
        }

        [Fact]
        public void RibbonHoldsEveryItemOnceWithCallbacksTheAddInHas()
        {
            var ribbon = XDocument.Parse(new global::Storm.Ui.StormUi().GetCustomUI("Microsoft.Excel.Workbook"));

            var ids = ribbon.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null).ToList();
            Assert.Equal(Enum.GetNames(typeof(RibbonItemId)).OrderBy(n => n), ids.OrderBy(n => n));

            var methods = typeof(global::Storm.Ui.StormUi).GetMethods().Select(m => m.Name).ToHashSet();
            var callbacks = ribbon.Descendants().SelectMany(e => e.Attributes()).Where(a => CallbackAttributes.Contains(a.Name.LocalName)).ToList();
            Assert.All(callbacks, a => Assert.Contains(a.Value, methods));
            Assert.All(ribbon.Descendants().Where(e => e.Name.LocalName is "button" or "checkBox"), e => Assert.NotNull(e.Attribute("onAction")));
        }

        [Fact]
        public async Task TheServersParametersShowTheFeaturesTheyDrive()
        {
            var context = new ThreadPoolSynchronizationContext();
            GvIpcMarketConnection market = null;
            context.Send(_ => market = GvIpcMarketConnection.FromServerSetAndProductIds(ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"),
                ("MT", $"bin://127.0.0.1:{_server.BinaryAddress.Port}"), ("AVALANCHE", _server.HttpAddress)), new AsyncSemaphore(10), new[] { "MVXLT" }), null);
            context.Send(_ => market.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", "alice", "pw"), null);
            var addIn = new global::Storm.Ui.StormUi();

            // What OnConnectionCreated starts, without waiting for it, once the login's connection is up.
            await (Task)typeof(global::Storm.Ui.StormUi).GetMethod("LoadServerParametersAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(addIn, new object[] { new ConnectionSet(market, market.Connection, market.AvalancheConnection) });

            Assert.All(new[] { "Button_Examples", "Button_ProductVersions", "Button_UpdateAvailable", "Button_ContactSupport" },
                id => Assert.True(addIn.OnGetRibbonItemVisible(new Control(id)), id));
            Assert.Equal(new[] { "SphereButton_Calendars", "SphereButton_CurveBuilder", "SphereButton_CustomerDatahub" }, Enum.GetNames(typeof(RibbonItemId))
                .Where(id => id.StartsWith("SphereButton_") && addIn.OnGetSphereRibbonItemVisible(new Control(id))).OrderBy(id => id));
        }

        [Fact]
        public void LocalWorksheetFunctionsComputeTheirValues()
        {
            var macros = new ExcelMacros();

            // Friday + 3 workdays is Wednesday; from a Saturday, 5 workdays back is the Monday.
            Assert.Equal(new DateTime(2026, 12, 23), macros.GvWorkday(new DateTime(2026, 12, 18), 3));
            Assert.Equal(new DateTime(2026, 12, 14), macros.GvWorkday(new DateTime(2026, 12, 19), -5));
            Assert.Equal(string.Empty, macros.GvWorkday("not a date", 1));

            Assert.True(macros.GvDateCompare(new DateTime(2026, 1, 1), new DateTime(2026, 1, 1)));
            Assert.False(macros.GvDateCompare(new DateTime(2026, 1, 2), new DateTime(2026, 1, 1)));

            // A day before the reference day falls in the next year; one after it in the reference year.
            Assert.Equal(new DateTime(2027, 1, 31), macros.GvCombineDate("31/01", "15/06", 2026.0));
            Assert.Equal(new DateTime(2026, 7, 20), macros.GvCombineDate("20/07", "15/06", 2026.0));
        }

        [Fact]
        public void WorkdayReadsTheDateOfAStartCell()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            Microsoft.Office.Interop.Excel.Range start = sheet.Cells[1, 1];
            start.Value = new DateTime(2026, 12, 18);

            Assert.Equal(new DateTime(2026, 12, 23), new ExcelMacros().GvWorkday(start, 3));
        }

        private sealed class Control : IRibbonControl
        {
            public Control(string id) { Id = id; }
            public string Id { get; }
            public object Context => null;
            public string Tag => null;
        }

        private sealed class MessageListener : TraceListener
        {
            public List<string> Messages { get; } = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Messages) Messages.Add(message); }
        }
    }
}
