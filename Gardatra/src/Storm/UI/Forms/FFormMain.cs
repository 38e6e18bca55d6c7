using System.Drawing;
using System.Windows.Forms;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Storm.Types;

namespace Storm.UI.Forms
{
    // Main form: web services and their methods on the left; settings, arguments, output and log on the right.
    public class FFormMain : Form, ILog
    {
        private readonly Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> logEvt = IEventModule.create<LogMessage>();

        public MenuStrip mnuMain = new MenuStrip();
        public ToolStripMenuItem mnuAddWebService = new ToolStripMenuItem("&Add web service...");
        public ToolStripMenuItem mnuRemoveWebService = new ToolStripMenuItem("&Remove web service");
        public ToolStripMenuItem mnuRefresh = new ToolStripMenuItem("Re&load web service");
        public ToolStripMenuItem mnuExit = new ToolStripMenuItem("E&xit");
        public ToolStripMenuItem mnuConfig = new ToolStripMenuItem("&Settings...");
        public ToolStripMenuItem mnuQuickEdit = new ToolStripMenuItem("&Quick edit arguments");
        public ToolStripMenuItem mnuClearOutput = new ToolStripMenuItem("&Clear output");
        public ToolStripMenuItem mnuAbout = new ToolStripMenuItem("&About");
        public ToolStrip tsMain = new ToolStrip();
        public ToolStripButton tsbAddWebService = new ToolStripButton("Add web service");
        public ToolStripButton tsbInvoke = new ToolStripButton("Invoke");
        public ToolStripButton tsbClearLog = new ToolStripButton("Clear log");
        public TreeView tvWebServices = new TreeView();
        public TabControl tabMain = new TabControl();
        public TabPage tabProperties = new TabPage("Settings");
        public TabPage tabQuickEditRawData = new TabPage("Arguments");
        public TabPage tabOutput = new TabPage("Output");
        public TabPage tabLog = new TabPage("Log");
        public PropertyGrid pgWebService = new PropertyGrid();
        public PropertyGrid pgMisc = new PropertyGrid();
        public TreeView tvQuickEdit = new TreeView();
        public Button btnEditArgument = new Button();
        public Button btnInvoke = new Button();
        public Button btnApplyXsl = new Button();
        public RichTextBox rtbRequest = new RichTextBox();
        public RichTextBox rtbResponse = new RichTextBox();
        public RichTextBox rtbOutput = new RichTextBox();
        public RichTextBox rtbLog = new RichTextBox();

        public FFormMain()
        {
            this.Text = "Storm SOAP test tool";
            this.ClientSize = new Size(900, 600);

            this.mnuMain.Items.Add(new ToolStripMenuItem("&File", null, this.mnuAddWebService, this.mnuRemoveWebService, this.mnuRefresh, this.mnuExit));
            this.mnuMain.Items.Add(new ToolStripMenuItem("&Tools", null, this.mnuQuickEdit, this.mnuClearOutput, this.mnuConfig));
            this.mnuMain.Items.Add(new ToolStripMenuItem("&Help", null, this.mnuAbout));
            this.tsMain.Items.AddRange(new ToolStripItem[] { this.tsbAddWebService, this.tsbInvoke, this.tsbClearLog });

            this.tvWebServices.Dock = DockStyle.Fill;
            this.tvWebServices.HideSelection = false;
            this.tvWebServices.Nodes.Add("WebServices", "Web services");

            this.pgWebService.Dock = DockStyle.Top;
            this.pgWebService.Height = 200;
            this.pgMisc.Dock = DockStyle.Fill;
            this.tabProperties.Controls.Add(this.pgMisc);
            this.tabProperties.Controls.Add(this.pgWebService);

            this.tvQuickEdit.Dock = DockStyle.Fill;
            this.tvQuickEdit.HideSelection = false;
            FlowLayoutPanel argumentButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            this.btnEditArgument.Text = "Edit value...";
            this.btnEditArgument.AutoSize = true;
            this.btnInvoke.Text = "Invoke";
            this.btnInvoke.AutoSize = true;
            argumentButtons.Controls.AddRange(new Control[] { this.btnEditArgument, this.btnInvoke });
            this.tabQuickEditRawData.Controls.Add(this.tvQuickEdit);
            this.tabQuickEditRawData.Controls.Add(argumentButtons);
            this.tabQuickEditRawData.Enabled = false;

            TableLayoutPanel output = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            this.btnApplyXsl.Text = "Run through XSL";
            this.btnApplyXsl.AutoSize = true;
            foreach (RichTextBox box in new[] { this.rtbRequest, this.rtbResponse, this.rtbOutput })
            {
                box.Dock = DockStyle.Fill;
                box.ReadOnly = true;
                output.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
                output.Controls.Add(box);
            }
            output.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            output.Controls.Add(this.btnApplyXsl);
            this.tabOutput.Controls.Add(output);

            this.rtbLog.Dock = DockStyle.Fill;
            this.rtbLog.ReadOnly = true;
            this.tabLog.Controls.Add(this.rtbLog);

            this.tabMain.Dock = DockStyle.Fill;
            this.tabMain.TabPages.AddRange(new[] { this.tabProperties, this.tabQuickEditRawData, this.tabOutput, this.tabLog });

            SplitContainer split = new SplitContainer { Size = this.ClientSize, Dock = DockStyle.Fill, SplitterDistance = 260 };
            split.Panel1.Controls.Add(this.tvWebServices);
            split.Panel2.Controls.Add(this.tabMain);

            this.Controls.Add(split);
            this.Controls.Add(this.tsMain);
            this.Controls.Add(this.mnuMain);
            this.MainMenuStrip = this.mnuMain;
        }

        Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> ILog.LogEvt
        {
            get { return this.logEvt; }
        }
    }
}
