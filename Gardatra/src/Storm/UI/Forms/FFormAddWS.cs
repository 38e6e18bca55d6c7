using System.Drawing;
using System.Windows.Forms;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Storm.Types;

namespace Storm.UI.Forms
{
    // Adds a web service: its address and the proxy assembly to read its methods from.
    public class FFormAddWS : Form, ILog
    {
        private readonly Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> logEvt = IEventModule.create<LogMessage>();

        public TextBox txtUrl = new TextBox();
        public TextBox txtAssembly = new TextBox();
        public Button btnBrowse = new Button();
        public Button btnAdd = new Button();
        public Button btnCancel = new Button();

        public FFormAddWS()
        {
            this.Text = "Add web service";
            this.ClientSize = new Size(520, 130);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.txtUrl.Dock = DockStyle.Fill;
            this.txtAssembly.Dock = DockStyle.Fill;
            this.btnBrowse.Text = "...";
            this.btnAdd.Text = "Add";
            this.btnCancel.Text = "Cancel";
            table.Controls.Add(new Label { Text = "Address", AutoSize = true }, 0, 0);
            table.Controls.Add(this.txtUrl, 1, 0);
            table.Controls.Add(new Label { Text = "Proxy assembly", AutoSize = true }, 0, 1);
            table.Controls.Add(this.txtAssembly, 1, 1);
            table.Controls.Add(this.btnBrowse, 2, 1);
            table.Controls.Add(this.btnAdd, 1, 2);
            table.Controls.Add(this.btnCancel, 2, 2);
            this.Controls.Add(table);
            this.AcceptButton = this.btnAdd;
            this.CancelButton = this.btnCancel;
        }

        Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> ILog.LogEvt
        {
            get { return this.logEvt; }
        }
    }
}
