using System.Drawing;
using System.Windows.Forms;

namespace Storm.UI.Forms
{
    // Edits one argument value as raw text.
    public class FFormQuickEdit : Form
    {
        public Label lblArgument = new Label();
        public TextBox txtValue = new TextBox();
        public Button btnOk = new Button();
        public Button btnCancel = new Button();

        public FFormQuickEdit()
        {
            this.Text = "Quick edit";
            this.ClientSize = new Size(420, 220);
            this.StartPosition = FormStartPosition.CenterParent;
            this.lblArgument.Dock = DockStyle.Top;
            this.txtValue.Multiline = true;
            this.txtValue.ScrollBars = ScrollBars.Both;
            this.txtValue.Dock = DockStyle.Fill;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            this.btnOk.Text = "OK";
            this.btnCancel.Text = "Cancel";
            buttons.Controls.AddRange(new Control[] { this.btnCancel, this.btnOk });
            this.Controls.Add(this.txtValue);
            this.Controls.Add(buttons);
            this.Controls.Add(this.lblArgument);
            this.CancelButton = this.btnCancel;
        }
    }
}
