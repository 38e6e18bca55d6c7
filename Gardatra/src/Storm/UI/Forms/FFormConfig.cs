using System.Drawing;
using System.Windows.Forms;

namespace Storm.UI.Forms
{
    // Edits the settings new web methods start with.
    public class FFormConfig : Form
    {
        public PropertyGrid pgConfig = new PropertyGrid();
        public Button btnOk = new Button();
        public Button btnCancel = new Button();

        public FFormConfig()
        {
            this.Text = "Settings";
            this.ClientSize = new Size(420, 260);
            this.StartPosition = FormStartPosition.CenterParent;
            this.pgConfig.Dock = DockStyle.Fill;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            this.btnOk.Text = "OK";
            this.btnCancel.Text = "Cancel";
            buttons.Controls.AddRange(new Control[] { this.btnCancel, this.btnOk });
            this.Controls.Add(this.pgConfig);
            this.Controls.Add(buttons);
            this.CancelButton = this.btnCancel;
        }
    }
}
